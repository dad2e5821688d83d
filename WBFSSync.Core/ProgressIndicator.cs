namespace WBFSSync
{
    /// <summary>
    /// Progress of a running operation, read and cancelled from other threads.
    /// </summary>
    public class ProgressIndicator
    {
        private volatile bool cancel;

        /// <summary>
        /// Done fraction, from 0 to 1.
        /// </summary>
        public double Ratio { get; set; }

        /// <summary>
        /// Set to stop the operation at its next step.
        /// </summary>
        public bool Cancel
        {
            get { return cancel; }
            set { cancel = value; }
        }

        /// <summary>
        /// Takes the done fraction; false when the operation must stop.
        /// </summary>
        internal bool Step(double ratio)
        {
            Ratio = ratio;
            return !cancel;
        }
    }
}
