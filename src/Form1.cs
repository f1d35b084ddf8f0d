/*
 * Builds a window whose four buttons drive a fingerprint reader, with a status label, a read-only
 * template box and a picture box for the scanned image. Buttons only start work. Results arrive
 * later through the callback registered in the constructor, which moves to the UI thread and
 * updates controls by event type. Enroll and Capture only print a prompt until the device is open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace csdemo
{
    class Form1 : Form
    {
        fpreader reader = new fpreader();
        Label status = new Label();
        PictureBox picture = new PictureBox();
        TextBox template = new TextBox();

        public Form1()
        {
            Text = "csdemo";
            ClientSize = new Size(546, 308);
            // The two arrays pair up by index. The index also sets position by x = 10 + i * 65, so
            // Capture sits at x = 205.
            string[] names = { "Open", "Close", "Enroll", "Capture" };
            EventHandler[] clicks = { OpenClick, CloseClick, EnrollClick, CaptureClick };
            for (int i = 0; i < names.Length; i++)
            {
                Button button = new Button { Text = names[i], Location = new Point(10 + i * 65, 10), Width = 60 };
                button.Click += clicks[i];
                Controls.Add(button);
            }
            status.SetBounds(10, 45, 255, 20);
            template.SetBounds(10, 70, 255, 228);
            template.Multiline = true;
            template.ReadOnly = true;
            picture.SetBounds(280, 10, 256, 288);
            picture.BorderStyle = BorderStyle.FixedSingle;
            Controls.AddRange(new Control[] { status, template, picture });

            // This is registered in the constructor, before the form is shown, so reader events
            // have a handler from the start.
            reader.SetFinerprintResult(FingerprintResult);
        }

        void OpenClick(object sender, EventArgs e)
        {
            // A failed open sets the status here because the callback reports nothing in that
            // case.
            if (!reader.OpenDevice())
                status.Text = "Open device fail";
        }

        void CloseClick(object sender, EventArgs e)
        {
            reader.CloseDevice();
        }

        void EnrollClick(object sender, EventArgs e)
        {
            if (!reader.IsOpen())
                status.Text = "Please open device first";
            else
                reader.EnrollTemplate();
        }

        void CaptureClick(object sender, EventArgs e)
        {
            if (!reader.IsOpen())
                status.Text = "Please open device first";
            else
                reader.CaptureTemplate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Releases the device on any form close, not only through the Close button.
            reader.CloseDevice();
            base.OnFormClosing(e);
        }

        void FingerprintResult(int type, int result)
        {
            if (InvokeRequired)         // 2 至 8 来自工作线程
            {
                // Re-posts the same type and result to the UI thread without blocking the worker.
                // The posted call then finds InvokeRequired false and runs the switch.
                BeginInvoke(new fpreader.FINGERPRINTRESULT(FingerprintResult), type, result);
                return;
            }
            // One buffer serves both template cases. Only the first size bytes reported by the
            // reader are encoded, so a 512-byte template becomes 684 Base64 characters.
            byte[] buf = new byte[512];
            int size = 0;
            switch (type)
            {
                case 1:
                    // Type 1 reports both open (result 1) and close (result 0).
                    status.Text = result == 1 ? "Open device success" : "Close device";
                    break;
                case 2:
                    status.Text = "Please place finger";
                    break;
                case 3:
                    status.Text = "Please lift finger";
                    break;
                case 7:
                    picture.Image = reader.GetBitmap();
                    break;
                case 8:
                    status.Text = "Timeout";
                    break;
                case 5:
                    status.Text = result == 1 ? "Capture success" : "Capture fail";
                    if (result == 1)
                    {
                        reader.GetTemplateByCap(buf, ref size);
                        template.Text = Convert.ToBase64String(buf, 0, size);
                    }
                    break;
                case 6:
                    status.Text = result == 1 ? "Enroll success" : "Enroll fail";
                    if (result == 1)
                    {
                        reader.GetTemplateByEnl(buf, ref size);
                        template.Text = Convert.ToBase64String(buf, 0, size);
                    }
                    break;
            }
        }
    }
}
