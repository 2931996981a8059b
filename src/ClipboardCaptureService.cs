using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace QuickClipboard
{
	internal sealed class ClipboardTextCapturedEventArgs : EventArgs
	{
		internal ClipboardTextCapturedEventArgs(
			uint sequenceNumber,
			string text,
			string format,
			int attempts,
			long elapsedMilliseconds)
		{
			SequenceNumber = sequenceNumber;
			Text = text;
			Format = format;
			Attempts = attempts;
			ElapsedMilliseconds = elapsedMilliseconds;
		}

		internal uint SequenceNumber { get; private set; }
		internal string Text { get; private set; }
		internal string Format { get; private set; }
		internal int Attempts { get; private set; }
		internal long ElapsedMilliseconds { get; private set; }
	}

	/// <summary>
	/// 把系统序列变化、STA 读取和目标区事件组织成一条事件链。
	/// 定时唤醒只查询一次无副作用的 Native 序列；只有变化或用户请求才会读取剪贴板正文。
	/// </summary>
	internal sealed class ClipboardCaptureService : IDisposable
	{
		/// <summary>
		/// Retry window for one request in milliseconds. The constructor clamps it to at least 50
		/// ms.
		/// </summary>
		internal const int DefaultMaximumRetryMilliseconds = 5000;
		internal const int DefaultWatchdogMilliseconds = 750;
		/// <summary>
		/// Waits between attempts in milliseconds. Once the index runs past the end, the last value
		/// repeats. With the defaults the waits are 20, 40 and so on up to 1200, then 1200 again
		/// until 5000 ms have elapsed.
		/// </summary>
		private static readonly int[] DefaultRetryDelays = new[]
		{
			20, 40, 80, 120, 200, 300, 450, 650, 900, 1200
		};

		internal event EventHandler<ClipboardTextCapturedEventArgs> TextCaptured;

		private readonly object _syncRoot = new object();
		private readonly AutoResetEvent _requestEvent = new AutoResetEvent(false);
		private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
		private readonly WaitHandle[] _waitHandles;
		private readonly IClipboardSnapshotReader _reader;
		private readonly IClipboardSequenceProvider _sequenceProvider;
		private readonly Action<string> _diagnosticWriter;
		private readonly int _maximumRetryMilliseconds;
		private readonly int _watchdogMilliseconds;
		private readonly int[] _retryDelays;
		private readonly Thread _workerThread;
		private bool _disposed;
		private bool _enabled = true;
		/// <summary>
		/// Pending, active and completed state are read and written only under _syncRoot. Request
		/// ids only grow, so a pending id above the active id means the active request has been
		/// superseded.
		/// </summary>
		private bool _hasPendingRequest;
		private uint _pendingSequence;
		private string _pendingSource;
		private long _pendingRequestId;
		private bool _hasActiveRequest;
		private uint _activeSequence;
		private long _activeRequestId;
		private bool _hasCompletedSequence;
		private uint _completedSequence;
		private long _nextRequestId;

		internal ClipboardCaptureService()
			: this(
				new WindowsClipboardSnapshotReader(),
				new NativeClipboardSequenceProvider(),
				DefaultMaximumRetryMilliseconds,
				DefaultWatchdogMilliseconds,
				DefaultRetryDelays,
				AppLog.WriteDiagnosticAsync)
		{
		}

		internal ClipboardCaptureService(
			IClipboardSnapshotReader reader,
			IClipboardSequenceProvider sequenceProvider,
			int maximumRetryMilliseconds,
			int watchdogMilliseconds,
			int[] retryDelays,
			Action<string> diagnosticWriter)
		{
			if (reader == null) throw new ArgumentNullException("reader");
			if (sequenceProvider == null) throw new ArgumentNullException("sequenceProvider");

			_reader = reader;
			_sequenceProvider = sequenceProvider;
			_maximumRetryMilliseconds = Math.Max(50, maximumRetryMilliseconds);
			_watchdogMilliseconds = Math.Max(25, watchdogMilliseconds);
			// The array is cloned so later changes to the caller's array cannot alter the
			// schedule. Null or empty falls back to the defaults.
			_retryDelays = retryDelays == null || retryDelays.Length == 0
				? (int[])DefaultRetryDelays.Clone()
				: (int[])retryDelays.Clone();
			_diagnosticWriter = diagnosticWriter ?? new Action<string>(delegate { });
			// Order matters: WaitAny index 0 is stop and index 1 is request, and both loops test
			// the results by these positions.
			_waitHandles = new WaitHandle[] { _stopEvent, _requestEvent };
			_workerThread = new Thread(WorkerMain);
			_workerThread.IsBackground = true;
			_workerThread.Name = "DalveRo Clipboard Capture";
			// Clipboard OLE calls need an STA thread.
			_workerThread.SetApartmentState(ApartmentState.STA);
			_workerThread.Start();
		}

		internal bool Enabled
		{
			get { lock (_syncRoot) return _enabled; }
			set
			{
				bool shouldRequestCurrent = false;
				lock (_syncRoot)
				{
					if (_disposed || _enabled == value) return;
					_enabled = value;
					// Disabling cancels the active request at its next IsCancelled check. Resuming
					// forgets the completed sequence, so the current clipboard is read again even
					// if its sequence has not changed.
					_nextRequestId++;
					_hasPendingRequest = false;
					if (value)
					{
						_hasCompletedSequence = false;
						_completedSequence = 0;
						shouldRequestCurrent = true;
					}
				}
				// Wakes the worker so it sees the new state now instead of at the next watchdog
				// tick.
				SignalRequest();
				if (shouldRequestCurrent) RequestCurrent("resume");
			}
		}

		internal void Request(uint sequenceNumber, string source)
		{
			// Zero means the sequence is unknown. Resolving it lets duplicate suppression apply.
			// If the query fails or returns 0, the request stays 0, which never matches a
			// completed sequence.
			if (sequenceNumber == 0)
			{
				try
				{
					uint currentSequence = _sequenceProvider.GetCurrentSequence();
					if (currentSequence != 0) sequenceNumber = currentSequence;
				}
				catch
				{
					// 下面继续走原来的有界读取路径。
				}
			}

			lock (_syncRoot)
			{
				if (_disposed || !_enabled) return;
				// A sequence that is already completed, pending or active is dropped, so repeated
				// change notifications and watchdog ticks cost nothing.
				if (sequenceNumber != 0
					&& _hasCompletedSequence
					&& _completedSequence == sequenceNumber)
				{
					return;
				}
				if (_hasPendingRequest && _pendingSequence == sequenceNumber) return;
				if (_hasActiveRequest && _activeSequence == sequenceNumber) return;
				// A new request replaces any pending one. Its higher id makes the active request
				// report itself cancelled.
				_nextRequestId++;
				_hasPendingRequest = true;
				_pendingSequence = sequenceNumber;
				_pendingSource = string.IsNullOrEmpty(source) ? "unknown" : source;
				_pendingRequestId = _nextRequestId;
			}
			SignalRequest();
		}

		internal void RequestCurrent(string source)
		{
			uint sequenceNumber;
			try { sequenceNumber = _sequenceProvider.GetCurrentSequence(); }
			catch (Exception exception)
			{
				WriteDiagnostic(string.Format("capture sequence query failed source={0} error={1} hresult=0x{2:X8}",
					source ?? "unknown", exception.GetType().Name, Marshal.GetHRForException(exception)));
				return;
			}
			Request(sequenceNumber, source);
		}

		public void Dispose()
		{
			lock (_syncRoot)
			{
				if (_disposed) return;
				_disposed = true;
				_enabled = false;
				_hasPendingRequest = false;
				_nextRequestId++;
			}

			_stopEvent.Set();
			SignalRequest();
			// Waits at most 2000 ms. The events and the reader are disposed only after the worker
			// has exited, because it may still be waiting on them.
			if (_workerThread.Join(2000))
			{
				IDisposable disposable = _reader as IDisposable;
				if (disposable != null)
				{
					try { disposable.Dispose(); }
					catch (Exception exception)
					{
						WriteDiagnostic(string.Format("capture reader dispose failed error={0} hresult=0x{1:X8}",
							exception.GetType().Name, Marshal.GetHRForException(exception)));
					}
				}
				_requestEvent.Dispose();
				_stopEvent.Dispose();
			}
			else
			{
				// STA 线程不持有应用锁。宁可保留普通 EVENT 句柄，也不因读取超时在
				// 关闭路径执行阻塞 Dispose 或强制终止线程。
				WriteDiagnostic("capture worker did not stop within 2000ms; background exit will continue");
			}
		}

		private void WorkerMain()
		{
			try
			{
				Application.OleRequired();
				WriteDiagnostic("capture worker started apartment=STA");
				// Pending work is taken before waiting. The request event auto-resets, so a signal
				// consumed inside ProcessRequest would otherwise leave the new request waiting for
				// the watchdog.
				while (!_stopEvent.WaitOne(0))
				{
					CaptureRequest request;
					if (TryTakePendingRequest(out request))
					{
						ProcessRequest(request);
						continue;
					}

					int index = WaitHandle.WaitAny(_waitHandles, _watchdogMilliseconds);
					if (index == 0) break;
					// On timeout the watchdog queries the sequence once. Request drops it if that
					// sequence is already completed, pending or active.
					if (index == WaitHandle.WaitTimeout) RequestCurrent("watchdog");
				}
			}
			catch (Exception exception)
			{
				AppLog.Write("Clipboard capture worker failed", exception);
				WriteDiagnostic(string.Format("capture worker failed error={0} hresult=0x{1:X8}",
					exception.GetType().Name, Marshal.GetHRForException(exception)));
			}
			finally
			{
				WriteDiagnostic("capture worker stopped");
			}
		}

		private void ProcessRequest(CaptureRequest request)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			int attempts = 0;
			int delayIndex = 0;
			ClipboardReadAttempt lastAttempt = null;
			WriteDiagnostic(string.Format("capture begin sequence={0} source={1}", request.SequenceNumber, request.Source));
			while (!_stopEvent.WaitOne(0))
			{
				if (IsCancelled(request))
				{
					FinishActiveRequest(request);
					return;
				}

				attempts++;
				// The sequence is checked before and after the read. If it moved, the text may
				// belong to newer content, so the new sequence is queued and this request ends
				// without completing.
				uint currentSequence = GetCurrentSequenceSafe();
				if (HasSequenceChanged(request, currentSequence))
				{
					Request(currentSequence, "sequence-reconcile");
					FinishActiveRequest(request);
					return;
				}

				// A null result counts as an error and is retried within the window.
				ClipboardReadAttempt attempt = _reader.Read(request.SequenceNumber) ?? new ClipboardReadAttempt
				{
					Status = ClipboardReadStatus.Error
				};
				lastAttempt = attempt;

				uint sequenceAfterRead = GetCurrentSequenceSafe();
				if (HasSequenceChanged(request, sequenceAfterRead))
				{
					Request(sequenceAfterRead, "sequence-reconcile");
					FinishActiveRequest(request);
					return;
				}

				if (IsCancelled(request))
				{
					FinishActiveRequest(request);
					return;
				}

				if (attempt.Status == ClipboardReadStatus.Text
					&& !string.IsNullOrEmpty(attempt.Text))
				{
					// Cancellation is re-checked under the lock. If this request lost, no event is
					// raised.
					if (!CompleteSequence(request)) return;
					WriteDiagnostic(string.Format("capture success sequence={0} format={1} length={2} attempts={3} elapsedMs={4}",
						request.SequenceNumber, attempt.Format ?? "unknown", attempt.Text.Length, attempts, stopwatch.ElapsedMilliseconds));
					RaiseTextCaptured(new ClipboardTextCapturedEventArgs(
						request.SequenceNumber,
						attempt.Text,
						attempt.Format,
						attempts,
						stopwatch.ElapsedMilliseconds));
					return;
				}

				// Only NoText is recorded as completed, which stops the watchdog from re-reading
				// that sequence. Busy, timeout and error leave it open for another try.
				if (stopwatch.ElapsedMilliseconds >= _maximumRetryMilliseconds)
				{
					if (attempt.Status == ClipboardReadStatus.NoText)
					{
						if (CompleteSequence(request))
						{
							WriteDiagnostic(string.Format("capture completed without text sequence={0} formats={1} attempts={2} elapsedMs={3}",
								request.SequenceNumber, attempt.FormatCount, attempts, stopwatch.ElapsedMilliseconds));
						}
					}
					else
					{
						// 剪贴板忙碌时不能报告成“已读取无文本”。释放请求后由定时唤醒重试。
						FinishActiveRequest(request);
						WriteDiagnostic(string.Format("capture timeout sequence={0} status={1} attempts={2} elapsedMs={3} error={4} hresult=0x{5:X8}; watchdog will retry",
							request.SequenceNumber, attempt.Status, attempts, stopwatch.ElapsedMilliseconds,
							attempt.ErrorType ?? "none", attempt.ErrorCode));
					}
					return;
				}

				// Example: after 4900 ms elapsed with a 1200 ms delay, the wait is 100 ms. It is
				// never below 1 ms.
				int delay = _retryDelays[Math.Min(delayIndex, _retryDelays.Length - 1)];
				delayIndex++;
				// Math.Min keeps the int cast from overflowing on very long runs.
				int remaining = Math.Max(1, _maximumRetryMilliseconds - (int)Math.Min(int.MaxValue, stopwatch.ElapsedMilliseconds));
				int wait = Math.Max(1, Math.Min(delay, remaining));
				int signaled = WaitHandle.WaitAny(_waitHandles, wait);
				if (signaled == 0)
				{
					FinishActiveRequest(request);
					return;
				}
				// A request signal that does not cancel this request just starts the next attempt
				// early.
				if (signaled == 1 && IsCancelled(request))
				{
					FinishActiveRequest(request);
					return;
				}
			}

			FinishActiveRequest(request);
		}

		private bool TryTakePendingRequest(out CaptureRequest request)
		{
			lock (_syncRoot)
			{
				if (_disposed || !_enabled || !_hasPendingRequest)
				{
					request = null;
					return false;
				}
				request = new CaptureRequest
				{
					SequenceNumber = _pendingSequence,
					Source = _pendingSource,
					RequestId = _pendingRequestId
				};
				_hasPendingRequest = false;
				_hasActiveRequest = true;
				_activeSequence = request.SequenceNumber;
				_activeRequestId = request.RequestId;
				return true;
			}
		}

		private bool IsCancelled(CaptureRequest request)
		{
			lock (_syncRoot)
			{
				return _disposed || !_enabled
					|| (_hasCompletedSequence && _completedSequence == request.SequenceNumber)
					|| (_hasPendingRequest && _pendingRequestId > request.RequestId);
			}
		}

		private bool CompleteSequence(CaptureRequest request)
		{
			lock (_syncRoot)
			{
				if (_disposed || !_enabled
					|| (_hasCompletedSequence && _completedSequence == request.SequenceNumber)
					|| (_hasPendingRequest && _pendingRequestId > request.RequestId))
				{
					ClearActiveRequestNoLock(request);
					return false;
				}
				// Sequence 0 never marks completion, so requests with an unknown sequence are
				// never suppressed as duplicates.
				_hasCompletedSequence = request.SequenceNumber != 0;
				_completedSequence = request.SequenceNumber;
				ClearActiveRequestNoLock(request);
				return true;
			}
		}

		private void FinishActiveRequest(CaptureRequest request)
		{
			lock (_syncRoot) ClearActiveRequestNoLock(request);
		}

		private void ClearActiveRequestNoLock(CaptureRequest request)
		{
			// State is cleared only for the same request id, so a late finish cannot clear a newer
			// active request.
			if (_hasActiveRequest && _activeRequestId == request.RequestId)
			{
				_hasActiveRequest = false;
				_activeSequence = 0;
				_activeRequestId = 0;
			}
		}

		private void RaiseTextCaptured(ClipboardTextCapturedEventArgs args)
		{
			// The handler is copied to a local before the null check so an unsubscribe in between
			// cannot cause a null call. Handlers run on the worker STA thread.
			EventHandler<ClipboardTextCapturedEventArgs> handler = TextCaptured;
			if (handler == null) return;
			try { handler(this, args); }
			catch (Exception exception)
			{
				// 这里只记录真实异常，不合成失败事件。
				AppLog.Write("Clipboard capture callback failed", exception);
			}
		}

		private void WriteDiagnostic(string message)
		{
			try { _diagnosticWriter(message); }
			catch { }
		}

		private void SignalRequest()
		{
			// Set can race with Dispose after the join, and a disposed event is ignored.
			try { _requestEvent.Set(); }
			catch (ObjectDisposedException) { }
		}

		private uint GetCurrentSequenceSafe()
		{
			// 0 means unknown, and HasSequenceChanged never treats 0 as a change.
			try { return _sequenceProvider.GetCurrentSequence(); }
			catch { return 0; }
		}

		private static bool HasSequenceChanged(CaptureRequest request, uint currentSequence)
		{
			return request.SequenceNumber != 0
				&& currentSequence != 0
				&& currentSequence != request.SequenceNumber;
		}

		private sealed class CaptureRequest
		{
			internal uint SequenceNumber;
			internal string Source;
			internal long RequestId;
		}
	}
}
