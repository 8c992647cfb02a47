/*
 * Holds progress and status text for a batch of transfers and notifies bindings when either
 * changes. StartBatch sets the text prefix and total and resets the counters. Each CountComplete
 * then advances the count, recomputes the percentage and shows "prefix completed/total".
 * HandleError replaces the status with the exception message. CountComplete does nothing until
 * StartBatch has set a positive total.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace EldeTix
{
    public class TransferStatusHandler : INotifyPropertyChanged
    {
        public int Progress 
        {
            get { return _progress; }
            set 
            {
                // Notification is raised only on an actual change.
                if( _progress != value)
                {
                    _progress = value;
                    UpdateProperty("Progress");
                }
            }
        }
        private int _progress = 0;

        public string Status 
        {
            get { return _status; }
            set 
            {
                if( !this._status.Equals(value))
                {
                    _status = value;
                    UpdateProperty("Status");
                }
            }
        }
        public string _status = "";

        public object Argument { get; set; } = null;

        public int Completed { get; private set; }
        public int Total { get; private set; }
        private string BatchTransferTextBase = "";
        
        string TransferText
        {
            get
            {
                return BatchTransferTextBase + Completed.ToString() + "/" + Total.ToString();
            }
        }

        public void StartBatch( string TransferText, int transferCount )
        {
            BatchTransferTextBase = TransferText;
            Total = transferCount;
            Completed = 0;
            Progress = 0;
            // Before any completion the status shows the bare prefix without a counter.
            Status = TransferText;
        }
        
        internal void CountComplete()
        {
            // This guard avoids division by zero and stops the count from passing the total.
            if (Total > 0 && Completed < Total )
            {
                Completed++;
                // Integer percentage: 1 of 3 gives 33, and 3 of 3 gives 100.
                Progress = Completed * 100 / Total;
                Status = TransferText;
            }
        }

        public void HandleError( Exception e )
        {
            Status = "Error: " + e.Message;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void UpdateProperty( string propertyName )
        {
            if( PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs( propertyName ) );
            }
        }
    }
}
