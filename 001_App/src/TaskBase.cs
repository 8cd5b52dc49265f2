namespace App
{
    class TaskBase
    {
        public double Delay;
        public double Rate;
        public Timer2 ActiveTimer;

        /// <summary>
        /// ActiveTimer starts null, so callers must check it before use.
        /// </summary>
        public TaskBase()
        {
            this.Delay = 0;
            this.Rate = 0;
            this.ActiveTimer = null;
        }
    }
}
