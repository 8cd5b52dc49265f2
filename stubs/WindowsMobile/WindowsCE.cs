// Stand-in for Microsoft.WindowsCE.Forms: the device's message window, here a real hidden
// WinForms window that receives the messages posted or sent to it.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.WindowsCE
{
}

namespace Microsoft.WindowsCE.Forms
{
    public struct Message
    {
        public IntPtr HWnd;
        public int Msg;
        public IntPtr WParam;
        public IntPtr LParam;
        public IntPtr Result;

        public static Message Create(IntPtr hWnd, int msg, IntPtr wparam, IntPtr lparam)
        {
            Message m = new Message();
            m.HWnd = hWnd;
            m.Msg = msg;
            m.WParam = wparam;
            m.LParam = lparam;
            return m;
        }
    }

    public class MessageWindow : IDisposable
    {
        private readonly Receiver receiver;

        public MessageWindow()
        {
            receiver = new Receiver(this);
            receiver.CreateControl();
        }

        public IntPtr Hwnd
        {
            get { return receiver.Handle; }
        }

        protected virtual void WndProc(ref Message m)
        {
        }

        public static void PostMessage(ref Message m)
        {
            Receiver target = Receiver.Find(m.HWnd);
            if (target != null)
            {
                Message copy = m;
                target.BeginInvoke((Action)delegate { target.Deliver(copy); });
            }
        }

        public static void SendMessage(ref Message m)
        {
            Receiver target = Receiver.Find(m.HWnd);
            if (target != null)
            {
                Message copy = m;
                m.Result = target.InvokeRequired ? (IntPtr)target.Invoke((Func<IntPtr>)delegate { return target.Deliver(copy); }) : target.Deliver(copy);
            }
        }

        public void Dispose()
        {
            receiver.Dispose();
        }

        private sealed class Receiver : System.Windows.Forms.Control
        {
            private static readonly System.Collections.Generic.Dictionary<IntPtr, Receiver> windows = new System.Collections.Generic.Dictionary<IntPtr, Receiver>();
            private readonly MessageWindow owner;

            public Receiver(MessageWindow owner)
            {
                this.owner = owner;
                Visible = false;
            }

            public static Receiver Find(IntPtr hwnd)
            {
                lock (windows)
                {
                    Receiver r;
                    return windows.TryGetValue(hwnd, out r) ? r : null;
                }
            }

            public IntPtr Deliver(Message m)
            {
                owner.WndProc(ref m);
                return m.Result;
            }

            protected override void OnHandleCreated(EventArgs e)
            {
                lock (windows) windows[Handle] = this;
                base.OnHandleCreated(e);
            }

            protected override void OnHandleDestroyed(EventArgs e)
            {
                lock (windows) windows.Remove(Handle);
                base.OnHandleDestroyed(e);
            }

            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                Message message = Message.Create(m.HWnd, m.Msg, m.WParam, m.LParam);
                if (m.Msg >= 0x400)
                {
                    m.Result = Deliver(message);
                    return;
                }
                base.WndProc(ref m);
            }
        }
    }
}
