/*
 * Holds two rates that start at zero and an active timer that starts as null.
 */
namespace App
{
    class TaskBase
    {
        public double OutgoingRate;
        public double Rate;
        public Timer2 ActiveTimer;

        public TaskBase()
        {
            this.OutgoingRate = 0;
            this.Rate = 0;
            this.ActiveTimer = null;
        }
    }
}
