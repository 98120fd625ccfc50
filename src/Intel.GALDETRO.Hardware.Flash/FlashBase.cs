/*
 * Gives flash devices progress and message events that they raise through protected helpers. Each
 * helper invokes its event only when there is a subscriber, so a device works with none attached.
 * The BPI flash classes report progress text through SendMessage, and BpiV6 also drives the
 * progress bar with a maximum followed by per-chunk offsets.
 */
namespace Intel.GALDETRO.Hardware.Flash
{  
    public class FlashBase
    {
        public event Flash_SetProgressBar ESetProgressBar        ;
        public event Flash_UpdateProgressBar EUpdateProgressBar  ;
        public event Flash_SendMessage ESendMessage              ;
        public event Flash_SendMessage ESendErrorMessage         ;
        public event Flash_SendMessage ESendDebugMessage         ;
        public event Flash_SendMessage ESendWarningMessage       ;

        /// <summary>
        /// Sets the range that the following UpdateProgressBar values are measured against; BpiV6
        /// passes the byte count of the image.
        /// </summary>
        protected virtual void SetProgressBarMax(int n)
        {
            if (ESetProgressBar != null)
            {
                ESetProgressBar(n);
            }
        }

        protected virtual void UpdateProgressBar(int val)
        {
            if (EUpdateProgressBar != null)
            {
                EUpdateProgressBar(val);
            }
        }

        protected virtual void SendMessage(string message)
        {
            if (ESendMessage != null)
            {
                ESendMessage(message);
            }
        }

        protected virtual void SendErrorMessage(string message)
        {
            if (ESendErrorMessage != null)
            {
                ESendErrorMessage(message);
            }
        }

        protected virtual void SendDebugMessage(string message)
        {
            if (ESendDebugMessage != null)
            {
                ESendDebugMessage(message);
            }
        }

        protected virtual void SendWarningMessage(string message)
        {
            if (ESendWarningMessage != null)
            {
                ESendWarningMessage(message);
            }
        }
    }
}
