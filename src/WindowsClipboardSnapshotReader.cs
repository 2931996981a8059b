using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace QuickClipboard
{
	/// <summary>
	/// 由隔离的一次性 WinForms/OLE STA 执行读取核心，并使用 OS EVENT 同步。
	/// </summary>
	internal sealed class WindowsClipboardSnapshotReader : IClipboardSnapshotReader, IDisposable
	{
		internal const int DefaultMaximumBlockingReadMilliseconds = 750;
		/// <summary>
		/// Maximum number of read threads stopped while their read was still running. At the limit,
		/// reads for a new sequence return TimedOut instead of starting another thread.
		/// </summary>
		internal const int MaximumAbandonedReadOperations = 4;
		private static readonly string[] ExactTextFormats = new string[]
		{
			DataFormats.UnicodeText,
			DataFormats.Text,
			DataFormats.OemText,
			DataFormats.StringFormat
		};

		/// <summary>
		/// Serializes callers. The executor and in-flight fields are touched only under this lock.
		/// </summary>
		private readonly object _readCallSyncRoot = new object();
		private readonly Func<uint, ClipboardReadAttempt> _readCore;
		private readonly int _maximumBlockingReadMilliseconds;
		private ClipboardReadExecutor _executor;
		private bool _requestInFlight;
		private uint _inFlightSequence;
		private bool _disposed;
		private int _abandonedOperationCount;

		internal WindowsClipboardSnapshotReader()
			: this(ReadClipboardCore, DefaultMaximumBlockingReadMilliseconds)
		{
		}

		internal WindowsClipboardSnapshotReader(
			Func<uint, ClipboardReadAttempt> readCore,
			int maximumBlockingReadMilliseconds)
		{
			if (readCore == null) throw new ArgumentNullException("readCore");
			_readCore = readCore;
			_maximumBlockingReadMilliseconds = Math.Max(25, maximumBlockingReadMilliseconds);
		}

		internal int AbandonedOperationCount
		{
			get { return Volatile.Read(ref _abandonedOperationCount); }
		}

		public ClipboardReadAttempt Read(uint sequenceNumber)
		{
			lock (_readCallSyncRoot)
			{
				return ReadSerialized(sequenceNumber);
			}
		}

		private ClipboardReadAttempt ReadSerialized(uint sequenceNumber)
		{
			if (_disposed)
			{
				return new ClipboardReadAttempt
				{
					Status = ClipboardReadStatus.Error,
					ErrorType = "ReaderDisposed"
				};
			}

			// A read for the same sequence keeps waiting on the earlier read instead of starting a
			// second OLE call. A different sequence either discards a finished stale result or
			// abandons the running thread.
			if (_requestInFlight && _inFlightSequence != sequenceNumber)
			{
				if (_executor.IsCompleted)
				{
					_executor.ConsumeResult();
					_requestInFlight = false;
					if (_executor.IsFaulted)
					{
						_executor.Stop(null);
						_executor = null;
					}
				}
				else
				{
					if (Volatile.Read(ref _abandonedOperationCount) >= MaximumAbandonedReadOperations)
					{
						return new ClipboardReadAttempt
						{
							Status = ClipboardReadStatus.TimedOut,
							ErrorType = "ReadIsolationLimit"
						};
					}

					// The abandoned thread is left to finish on its own. Its exit callback
					// decrements the count, so the limit frees up as stuck reads end.
					Interlocked.Increment(ref _abandonedOperationCount);
					_executor.Stop(AbandonedOperationCompleted);
					_executor = null;
					_requestInFlight = false;
				}
			}

			if (_executor == null)
			{
				try
				{
					_executor = new ClipboardReadExecutor(_readCore);
					_executor.Start();
				}
				catch (Exception exception)
				{
					_executor = null;
					return CreateFailure(ClipboardReadStatus.Error, exception);
				}
			}

			if (!_requestInFlight)
			{
				try
				{
					_executor.Begin(sequenceNumber);
					_requestInFlight = true;
					_inFlightSequence = sequenceNumber;
				}
				catch (Exception exception)
				{
					_executor.Stop(null);
					_executor = null;
					return CreateFailure(ClipboardReadStatus.Error, exception);
				}
			}

			// On timeout _requestInFlight stays set, so the next Read for this sequence resumes
			// waiting on the same read.
			if (!_executor.Wait(_maximumBlockingReadMilliseconds))
			{
				// STA 仍在运行。不要启动第二个 OLE 读取；请求与超时边界保持不变。
				return new ClipboardReadAttempt
				{
					Status = ClipboardReadStatus.TimedOut,
					ErrorType = "ReadTimeout"
				};
			}

			var result = _executor.ConsumeResult();
			if (result == null)
			{
				result = new ClipboardReadAttempt
				{
					Status = ClipboardReadStatus.Error,
					ErrorType = "MissingReadResult"
				};
			}

			_requestInFlight = false;
			// A faulted executor's thread only waits for stop, so it is replaced on the next read.
			if (_executor.IsFaulted)
			{
				_executor.Stop(null);
				_executor = null;
			}

			return result;
		}

		public void Dispose()
		{
			lock (_readCallSyncRoot)
			{
				if (_disposed)
				{
					return;
				}

				_disposed = true;
				_requestInFlight = false;
				if (_executor != null)
				{
					_executor.Stop(null);
					_executor = null;
				}
			}
		}

		private void AbandonedOperationCompleted()
		{
			Interlocked.Decrement(ref _abandonedOperationCount);
		}

		private static ClipboardReadAttempt ReadClipboardCore(uint sequenceNumber)
		{
			try
			{
				IDataObject dataObject = Clipboard.GetDataObject();
				string text;
				string format;
				int formatCount;
				if (TryExtractText(dataObject, out text, out format, out formatCount))
				{
					return new ClipboardReadAttempt
					{
						Status = ClipboardReadStatus.Text,
						Text = text,
						Format = format,
						FormatCount = formatCount
					};
				}

				return new ClipboardReadAttempt
				{
					Status = ClipboardReadStatus.NoText,
					FormatCount = formatCount
				};
			}
			catch (ExternalException exception)
			{
				return CreateFailure(ClipboardReadStatus.Busy, exception);
			}
			catch (Exception exception)
			{
				return CreateFailure(ClipboardReadStatus.Error, exception);
			}
		}

		internal static bool TryExtractText(
			IDataObject dataObject,
			out string text,
			out string format,
			out int formatCount)
		{
			text = null;
			format = null;
			// The count is taken even for null and is 0 then.
			formatCount = GetFormatCount(dataObject);
			if (dataObject == null) return false;

			// Native formats are tried first in the listed order, then the same list with
			// conversion, then the managed string type.
			foreach (string candidate in ExactTextFormats)
			{
				if (TryReadString(dataObject, candidate, autoConvert: false, text: out text))
				{
					format = candidate;
					return true;
				}
			}

			foreach (string candidate in ExactTextFormats)
			{
				if (TryReadString(dataObject, candidate, autoConvert: true, text: out text))
				{
					format = candidate + "(auto)";
					return true;
				}
			}

			try
			{
				if (dataObject.GetDataPresent(typeof(string)))
				{
					text = ConvertToString(dataObject.GetData(typeof(string)));
					if (!string.IsNullOrEmpty(text))
					{
						format = "System.String(auto)";
						return true;
					}
				}
			}
			catch (ExternalException)
			{
				// ExternalException propagates so ReadClipboardCore reports Busy rather than
				// NoText.
				throw;
			}
			catch
			{
				// 不能静默吞掉系统剪贴板忙碌状态，否则监听器会把 OLE 忙碌误判为 NoText。
			}

			text = null;
			return false;
		}

		private static bool TryReadString(
			IDataObject dataObject,
			string format,
			bool autoConvert,
			out string text)
		{
			text = null;
			try
			{
				if (!dataObject.GetDataPresent(format, autoConvert)) return false;
				text = ConvertToString(dataObject.GetData(format, autoConvert));
				return !string.IsNullOrEmpty(text);
			}
			catch (ExternalException)
			{
				throw;
			}
			catch
			{
				// Any other failure just moves on to the next candidate format.
				return false;
			}
		}

		private static string ConvertToString(object value)
		{
			string text = value as string;
			if (text != null) return text;
			char[] chars = value as char[];
			return chars != null ? new string(chars) : null;
		}

		private static int GetFormatCount(IDataObject dataObject)
		{
			if (dataObject == null) return 0;
			try
			{
				string[] formats = dataObject.GetFormats(autoConvert: false);
				return formats == null ? 0 : formats.Length;
			}
			catch
			{
				return 0;
			}
		}

		private static ClipboardReadAttempt CreateFailure(ClipboardReadStatus status, Exception exception)
		{
			return new ClipboardReadAttempt
			{
				Status = status,
				ErrorType = exception == null ? string.Empty : exception.GetType().Name,
				ErrorCode = exception == null ? 0 : Marshal.GetHRForException(exception)
			};
		}

		private sealed class ClipboardReadExecutor
		{
			private readonly AutoResetEvent _request = new AutoResetEvent(false);
			private readonly ManualResetEvent _completed = new ManualResetEvent(false);
			private readonly ManualResetEvent _stop = new ManualResetEvent(false);
			private readonly WaitHandle[] _waitHandles;
			private readonly object _stateSyncRoot = new object();
			private readonly Func<uint, ClipboardReadAttempt> _readCore;
			private Thread _thread;
			private uint _sequenceNumber;
			private ClipboardReadAttempt _result;
			private Action _exitCallback;
			private bool _stopRequested;
			private bool _eventsDisposed;
			private int _faulted;

			internal ClipboardReadExecutor(Func<uint, ClipboardReadAttempt> readCore)
			{
				_readCore = readCore;
				_waitHandles = new WaitHandle[] { _stop, _request };
			}

			internal bool IsCompleted
			{
				// Manual-reset, so it stays set until Begin resets it.
				get { return _completed.WaitOne(0); }
			}

			internal bool IsFaulted
			{
				get { return Volatile.Read(ref _faulted) != 0; }
			}

			internal void Start()
			{
				try
				{
					_thread = new Thread(Execute);
					_thread.IsBackground = true;
					_thread.Name = "DalveRo Clipboard Read";
					_thread.SetApartmentState(ApartmentState.STA);
					_thread.Start();
				}
				catch
				{
					DisposeEvents();
					throw;
				}
			}

			internal void Begin(uint sequenceNumber)
			{
				// The result and the completed event are reset before signalling, so Wait cannot
				// see the previous read's completion.
				_result = null;
				_sequenceNumber = sequenceNumber;
				_completed.Reset();
				_request.Set();
			}

			internal bool Wait(int milliseconds)
			{
				return _completed.WaitOne(milliseconds);
			}

			internal ClipboardReadAttempt ConsumeResult()
			{
				return _result;
			}

			internal void Stop(Action exitCallback)
			{
				lock (_stateSyncRoot)
				{
					if (_stopRequested) return;
					_stopRequested = true;
					_exitCallback = exitCallback;
				}

				SafeSet(_stop);
				SafeSet(_request);
			}

			private void Execute()
			{
				try
				{
					while (true)
					{
						// Stop is index 0, so WaitAny picks it when both events are set.
						int index = WaitHandle.WaitAny(_waitHandles);
						if (index == 0) break;
						try
						{
							Application.OleRequired();
							_result = _readCore(_sequenceNumber) ?? new ClipboardReadAttempt
							{
								Status = ClipboardReadStatus.Error,
								ErrorType = "MissingReadResult"
							};
						}
						catch (Exception exception)
						{
							_result = CreateFailure(ClipboardReadStatus.Error, exception);
						}

						_completed.Set();
						if (_stop.WaitOne(0)) break;
					}
				}
				catch (Exception exception)
				{
					// The error is published and the thread then parks until Stop, so the owner
					// decides when to replace it.
					_result = CreateFailure(ClipboardReadStatus.Error, exception);
					Interlocked.Exchange(ref _faulted, 1);
					SafeSet(_completed);
					_stop.WaitOne();
				}
				finally
				{
					Action callback;
					lock (_stateSyncRoot)
					{
						callback = _exitCallback;
						_exitCallback = null;
					}
					// The events are disposed before the callback runs, and the callback runs
					// exactly once on exit if it was set.
					DisposeEvents();
					if (callback != null) callback();
				}
			}

			private void DisposeEvents()
			{
				lock (_stateSyncRoot)
				{
					// Idempotent, because a failed Start and the thread exit can both reach here.
					if (_eventsDisposed) return;
					_eventsDisposed = true;
				}

				_request.Dispose();
				_completed.Dispose();
				_stop.Dispose();
			}

			private static void SafeSet(EventWaitHandle waitHandle)
			{
				// Stop can run after the thread has already disposed the events.
				try { waitHandle.Set(); }
				catch (ObjectDisposedException) { }
			}
		}
	}
}
