using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace QuickClipboard
{
    /// <summary>
    /// The message shown between numbers 5 and 6. Read-only, because one instance is handed from
    /// the fetching thread to the UI and shared by both history windows.
    /// </summary>
    internal sealed class AppMessageContent
    {
        internal AppMessageContent(string messageId, string text, Uri linkUri, string backgroundColor, byte[] backgroundImageBytes)
        {
            MessageId = messageId;
            Text = text;
            LinkUri = linkUri;
            BackgroundColor = backgroundColor;
            BackgroundImageBytes = backgroundImageBytes;
        }

        internal string MessageId { get; private set; }
        internal string Text { get; private set; }

        /// <summary>
        /// Null unless the message named an absolute http or https address, so a click can never
        /// start a file or another program.
        /// </summary>
        internal Uri LinkUri { get; private set; }

        /// <summary>
        /// HTML colour text such as "#3366CC"; the row falls back to grey when it cannot be read.
        /// </summary>
        internal string BackgroundColor { get; private set; }
        internal byte[] BackgroundImageBytes { get; private set; }
    }

    internal sealed class AppMessageChangedEventArgs : EventArgs
    {
        internal AppMessageChangedEventArgs(AppMessageContent message)
        {
            Message = message;
        }

        internal AppMessageContent Message { get; private set; }
    }

    /// <summary>
    /// Keeps the current message from the message server and reports views and clicks. Everything
    /// runs on thread-pool threads and MessageChanged is raised there; the listener marshals it to
    /// the UI. Failures are only logged: the message is a side show and must never interrupt.
    /// </summary>
    internal sealed class AppMessageService : IDisposable
    {
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan MinimumRefreshSpacing = TimeSpan.FromMinutes(1);

        private readonly object _sync = new object();
        private readonly object _fetchLock = new object();
        private readonly string _messageUrl = ConfigurationManager.AppSettings["AppMessageUrl"];
        private readonly string _eventsUrl = ConfigurationManager.AppSettings["AppMessageEventsUrl"];
        private Timer _timer;
        private DateTime _lastFetchUtc = DateTime.MinValue;
        private AppMessageContent _lastMessage;
        private volatile bool _disposed;

        internal event EventHandler<AppMessageChangedEventArgs> MessageChanged;

        [DataContract]
        private sealed class AppMessageData
        {
            [DataMember(Name = "id")]
            internal string Id { get; set; }

            [DataMember(Name = "text")]
            internal string Text { get; set; }

            [DataMember(Name = "link")]
            internal string Link { get; set; }

            [DataMember(Name = "backgroundColor")]
            internal string BackgroundColor { get; set; }

            [DataMember(Name = "backgroundImageUrl")]
            internal string BackgroundImageUrl { get; set; }
        }

        [DataContract]
        private sealed class AppMessageEvent
        {
            [DataMember(Name = "id", Order = 1)]
            internal string Id { get; set; }

            [DataMember(Name = "event", Order = 2)]
            internal string Event { get; set; }
        }

        /// <summary>
        /// An empty AppMessageUrl setting leaves the service off.
        /// </summary>
        internal void Start()
        {
            lock (_sync)
            {
                if (_disposed || _timer != null || string.IsNullOrWhiteSpace(_messageUrl))
                {
                    return;
                }
                _lastFetchUtc = DateTime.UtcNow;
                _timer = new Timer(delegate { Fetch(); }, null, TimeSpan.Zero, RefreshInterval);
            }
        }

        /// <summary>
        /// Called whenever a history window is shown or activated; the one-minute spacing keeps
        /// switching between windows from hitting the server each time.
        /// </summary>
        internal void RefreshNow()
        {
            lock (_sync)
            {
                if (_timer == null || DateTime.UtcNow - _lastFetchUtc < MinimumRefreshSpacing)
                {
                    return;
                }
                _lastFetchUtc = DateTime.UtcNow;
                _timer.Change(TimeSpan.Zero, RefreshInterval);
            }
        }

        /// <summary>
        /// Posts {"id", "event"} to AppMessageEventsUrl on a thread-pool thread, so a slow server
        /// never holds up the click that caused it.
        /// </summary>
        internal void TrackEvent(AppMessageContent message, string eventName)
        {
            if (message == null || _disposed || string.IsNullOrWhiteSpace(_eventsUrl))
            {
                return;
            }
            AppMessageEvent data = new AppMessageEvent { Id = message.MessageId, Event = eventName };
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    byte[] body;
                    using (MemoryStream stream = new MemoryStream())
                    {
                        new DataContractJsonSerializer(typeof(AppMessageEvent)).WriteObject(stream, data);
                        body = stream.ToArray();
                    }
                    using (WebClient client = new WebClient())
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "application/json";
                        client.UploadData(new Uri(_eventsUrl.Trim(), UriKind.Absolute), "POST", body);
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("Failed to report the desktop message " + eventName + ".", ex);
                }
            });
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private void Fetch()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
                _lastFetchUtc = DateTime.UtcNow;
            }
            // A fetch still running when another is asked for is left to finish alone.
            if (!Monitor.TryEnter(_fetchLock))
            {
                return;
            }
            try
            {
                AppMessageContent message = ReadMessage(new Uri(_messageUrl.Trim(), UriKind.Absolute));
                if (IsSameMessage(message, _lastMessage))
                {
                    return;
                }
                _lastMessage = message;
                EventHandler<AppMessageChangedEventArgs> handler = MessageChanged;
                if (handler != null && !_disposed)
                {
                    handler(this, new AppMessageChangedEventArgs(message));
                }
            }
            catch (Exception ex)
            {
                // The last message stays up; a server that cannot be reached is not "no message".
                AppLog.Write("Failed to fetch the desktop message.", ex);
            }
            finally
            {
                Monitor.Exit(_fetchLock);
            }
        }

        /// <summary>
        /// Reads the message at <paramref name="messageUri"/>. Null when there is none: the server
        /// answers 404, the body is blank or the message has no text. A background image that
        /// cannot be downloaded is logged and left out; its url may be relative to the message's.
        /// </summary>
        internal static AppMessageContent ReadMessage(Uri messageUri)
        {
            byte[] body;
            using (WebClient client = new WebClient())
            {
                try
                {
                    body = client.DownloadData(messageUri);
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
            }
            if (body.All(value => value <= 0x20))
            {
                return null;
            }

            AppMessageData data;
            using (MemoryStream stream = new MemoryStream(body))
            {
                data = new DataContractJsonSerializer(typeof(AppMessageData)).ReadObject(stream) as AppMessageData;
            }
            if (data == null || string.IsNullOrWhiteSpace(data.Text))
            {
                return null;
            }

            Uri linkUri;
            if (string.IsNullOrWhiteSpace(data.Link) || !Uri.TryCreate(data.Link.Trim(), UriKind.Absolute, out linkUri) ||
                !(string.Equals(linkUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(linkUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
            {
                linkUri = null;
            }

            byte[] imageBytes = null;
            if (!string.IsNullOrWhiteSpace(data.BackgroundImageUrl))
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        imageBytes = client.DownloadData(new Uri(messageUri, data.BackgroundImageUrl.Trim()));
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("Failed to download the desktop message background.", ex);
                }
            }

            return new AppMessageContent(data.Id, data.Text, linkUri, data.BackgroundColor, imageBytes);
        }

        private static bool IsSameMessage(AppMessageContent first, AppMessageContent second)
        {
            if (first == null || second == null)
            {
                return first == second;
            }
            return string.Equals(first.MessageId, second.MessageId, StringComparison.Ordinal) &&
                string.Equals(first.Text, second.Text, StringComparison.Ordinal) &&
                string.Equals(first.LinkUri == null ? null : first.LinkUri.AbsoluteUri, second.LinkUri == null ? null : second.LinkUri.AbsoluteUri, StringComparison.Ordinal) &&
                string.Equals(first.BackgroundColor, second.BackgroundColor, StringComparison.Ordinal) &&
                (first.BackgroundImageBytes ?? new byte[0]).SequenceEqual(second.BackgroundImageBytes ?? new byte[0]);
        }
    }
}
