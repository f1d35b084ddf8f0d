// Stand-in for the fingerprint reader's SDK (its native library and the wrapper class fpengine)
// and for the USB reader itself, neither of which can be had here. Only what fpreader calls.
// The sensor is a file named by the environment variable FPENGINE_SENSOR: a finger is on it
// while the file holds a 256 x 288 image, 8-bit grey, row by row (73,728 bytes). Deleting the
// file lifts the finger. Beeper and LEDs drive nothing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace csdemo
{
    enum LINKTYPE { USB }
    enum SOUNDTYPE { NORMBEEP }
    enum LEDTYPE { GREENLED }
    enum LEDSTATE { LEDOFF, LEDON }
    enum FPRESULT { FPM_SUCCESS, FPM_FAIL, FPM_NOFINGER }
    enum SLOT { MATSLOT1, MATSLOT2 }

    static class fpengine
    {
        const int WIDTH = 256, HEIGHT = 288;
        const int CHARSIZE = 512;               // 特征: 16 x 32 格, 每格的平均灰度
        const int MAXDIFF = 16;                 // 同一手指两次特征每格的最大平均差

        static string sensor;                   // 传感器文件, null 为未打开
        static byte[] image = new byte[WIDTH * HEIGHT];     // 最后的指纹图像
        static byte[][] slots = { new byte[CHARSIZE], new byte[CHARSIZE] };

        public static int OpenDevice(int p1, int p2, int p3)
        {
            string path = Environment.GetEnvironmentVariable("FPENGINE_SENSOR");
            if (string.IsNullOrEmpty(path) || !Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path))))
                return 0;               // 没有读卡器
            sensor = path;
            return 1;
        }

        public static int LinkDevice(uint linktype)
        {
            return sensor != null && linktype == (uint)LINKTYPE.USB ? 1 : 0;
        }

        public static void CloseDevice()
        {
            sensor = null;
        }

        public static void DeviceSoundBeep(int type) { }

        public static void DeviceLedControl(int led, int state) { }

        public static int ZFPGetImage()
        {
            string path = sensor;
            if (path == null || !File.Exists(path))
                return (int)FPRESULT.FPM_NOFINGER;
            try
            {
                byte[] data = File.ReadAllBytes(path);
                if (data.Length != WIDTH * HEIGHT)
                    return (int)FPRESULT.FPM_NOFINGER;
                image = data;
                return (int)FPRESULT.FPM_SUCCESS;
            }
            catch (IOException)         // 手指刚好抬起
            {
                return (int)FPRESULT.FPM_NOFINGER;
            }
        }

        public static int ZFPUpImage(byte[] buf, ref int size)
        {
            Buffer.BlockCopy(image, 0, buf, 0, image.Length);
            size = image.Length;
            return (int)FPRESULT.FPM_SUCCESS;
        }

        public static int ZFPGenChar(int slot)
        {
            byte[] img = image;
            int lo = 255, hi = 0;
            foreach (byte b in img)
            {
                lo = Math.Min(lo, b);
                hi = Math.Max(hi, b);
            }
            if (lo == hi)               // 没有对比度, 不是指纹
                return (int)FPRESULT.FPM_FAIL;

            for (int i = 0; i < CHARSIZE; i++)      // 每格 16 x 9 像素
            {
                int cx = i % 16 * 16, cy = i / 16 * 9, sum = 0;
                for (int y = cy; y < cy + 9; y++)
                    for (int x = cx; x < cx + 16; x++)
                        sum += img[y * WIDTH + x];
                slots[slot][i] = (byte)(sum / 144);
            }
            return (int)FPRESULT.FPM_SUCCESS;
        }

        // Merges MATSLOT1 and MATSLOT2 into MATSLOT1, if they are of one finger.
        public static int ZFPRegModule()
        {
            byte[] a = slots[(int)SLOT.MATSLOT1], b = slots[(int)SLOT.MATSLOT2];
            int diff = 0;
            for (int i = 0; i < CHARSIZE; i++)
                diff += Math.Abs(a[i] - b[i]);
            if (diff > MAXDIFF * CHARSIZE)
                return (int)FPRESULT.FPM_FAIL;
            for (int i = 0; i < CHARSIZE; i++)
                a[i] = (byte)((a[i] + b[i]) / 2);
            return (int)FPRESULT.FPM_SUCCESS;
        }

        public static int ZFPUpChar(int slot, byte[] buf, ref int size)
        {
            Buffer.BlockCopy(slots[slot], 0, buf, 0, CHARSIZE);
            size = CHARSIZE;
            return (int)FPRESULT.FPM_SUCCESS;
        }

        public static void GetImageSize(ref int width, ref int height)
        {
            width = WIDTH;
            height = HEIGHT;
        }

        public static Bitmap BytesToBitmap(byte[] data, int width, int height)
        {
            int[] pixels = new int[width * height];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = unchecked((int)0xFF000000) | data[i] * 0x010101;
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bmp.PixelFormat);
            Marshal.Copy(pixels, 0, bd.Scan0, pixels.Length);
            bmp.UnlockBits(bd);
            return bmp;
        }
    }
}
