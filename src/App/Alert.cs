/*
 * Holds a retry count starting at zero and a message starting as null.
 */
namespace App
{
    class Alert
    {
        public ushort Retries;
        public string Message;

        public Alert()
        {
            this.Retries = 0;
            this.Message = null;
        }
    }
}
