/*
 * Runs a caller-supplied transfer callback on a task while a timer forwards periodic ticks to a
 * second callback, and blocks the caller until the task ends or the token is cancelled. The status
 * handler and cancellation source are either created fresh or injected, and failures of the wait
 * go to the status handler.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using System.Threading;

namespace EldeTix
{
    public class TransferManager
    {
        public TransferStatusHandler TransferStatus { get; private set; }

        public CancellationTokenSource CancelTransfer { get; private set; }

        public EventHandler<EventArgs> OnTransferTaskStarted;

        public EventHandler<ElapsedEventArgs> OnUpdateTimerElapsed;

        public object Argument { get; set; } = null;

        public TransferManager()
        {
            TransferStatus = new TransferStatusHandler();
            CancelTransfer = new CancellationTokenSource();
        }

        public TransferManager(TransferStatusHandler TransferStatus, CancellationTokenSource CancelTransfer)
        {
            this.TransferStatus = TransferStatus;
            this.CancelTransfer = CancelTransfer;
        }

        public void StartTransfersWithTimer(int Interval)
        {
            using (System.Timers.Timer UpdateTimer = new System.Timers.Timer())
            {
                // The field is read at each tick, so a callback attached after the start still
                // gets later ticks, with this manager passed as sender.
                UpdateTimer.Elapsed += new ElapsedEventHandler((sender, e) => { if (OnUpdateTimerElapsed != null) OnUpdateTimerElapsed.Invoke(this, e); });
                UpdateTimer.Interval = Interval;
                UpdateTimer.Enabled = true;
                if (OnTransferTaskStarted != null)
                {
                    try
                    {
                        Task InitialTransferTask = new Task(() => OnTransferTaskStarted.Invoke(this, new EventArgs()));
                        InitialTransferTask.Start();
                        // Cancelling the token ends the wait with OperationCanceledException,
                        // which is caught below, but it does not stop the running task. A fault in
                        // the callback arrives wrapped in AggregateException.
                        InitialTransferTask.Wait(CancelTransfer.Token);
                    }
                    catch (Exception e)
                    {
                        if (TransferStatus != null)
                            TransferStatus.HandleError(e);
                    }
                }
            }
        }

        #region Properties

        public CancellationToken CancelTransferToken
        {
            get { return CancelTransfer?.Token ?? new CancellationToken(); }
        }
        #endregion
    }
}
