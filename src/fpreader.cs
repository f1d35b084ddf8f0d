/*
 * Drives a fingerprint module through fpengine calls. OpenDevice links it over USB, then
 * CaptureTemplate or EnrollTemplate starts one background thread running FingerprintProcess in the
 * chosen mode. The worker polls the sensor and reports progress and outcomes through the
 * FinerprintResult delegate as (code, result) pairs. It stores the uploaded image in imagedata and
 * templates in matbuf or refbuf. The caller and worker share isWork and cts: a new run cancels the
 * running one and spins until the worker clears isWork before replacing cts. Results are read
 * afterwards through GetBitmap and the GetTemplate methods.
 */
using System;
using System.Threading;
using System.Drawing;

namespace csdemo
{
    enum FPTYPE { MODE_ENROLL, MODE_CAPTURE }   // 工作模式

    class fpreader
    {
        /// <summary>
        /// Milliseconds, counted from the moment a worker starts; in enrollment it bounds all three
        /// phases together, not each one separately.
        /// </summary>
        public const int TIMEOUT = 20000;       // 设定超时20s

        private bool isOpen = false;            // 已打开
        /// <summary>
        /// Volatile because the worker thread writes it while CaptureTemplate, EnrollTemplate and
        /// CloseDevice poll it on the caller's thread; their waits depend on seeing the worker's
        /// write.
        /// </summary>
        private volatile bool isWork = false;   // 在工作
        /// <summary>
        /// Replaced for each new run, and only once isWork is false, so a cancelled worker has
        /// already returned before the new source exists.
        /// </summary>
        CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Filled by ZFPUpChar at the end of a successful enrollment; refsize receives the length
        /// the engine reports.
        /// </summary>
        private byte[] refbuf = new byte[512];          // 注册建立的模板
        /// <summary>
        /// Filled by ZFPUpChar at the end of a successful capture; matsize receives the length the
        /// engine reports.
        /// </summary>
        private byte[] matbuf = new byte[512];          // 采集获取的模板
        /// <summary>
        /// Overwritten by each successful ZFPUpImage in either mode, so it holds the most recent
        /// image.
        /// </summary>
        private byte[] imagedata = new byte[92160];      // 原始指纹图像

        private int refsize = 0;                // 注册模板大小
        private int matsize = 0;                // 采集模板大小
        private int imagesize = 0;              // 原始指纹图像大小

        //委托
        public delegate void FINGERPRINTRESULT(int type, int result);
        /// <summary>
        /// Called with (code, result). Calls from FingerprintProcess arrive on the worker thread,
        /// while OpenDevice and CloseDevice make them on the caller's thread.
        /// </summary>
        public FINGERPRINTRESULT FinerprintResult;          // 控制回调方法

        /// <summary>
        /// Replaces any earlier callback; passing null silences all reports, since Invoke checks
        /// for null.
        /// </summary>
        public void SetFinerprintResult(FINGERPRINTRESULT callback)
        {
            FinerprintResult = callback;
        }

        /// <summary>
        /// Both the open and the USB link must return 1. Only then is isOpen set and (1,1)
        /// reported. A failure sends no callback, and a failed link closes the opened device.
        /// </summary>
        public bool OpenDevice()        // 打开指纹模块
        {
            bool retval = false;

            if (fpengine.OpenDevice(0, 0, 0) == 1)
            {
                if (fpengine.LinkDevice((uint)LINKTYPE.USB) == 1)
                {
                    isOpen = true;
                    retval = true;
                    // =(1,1)(Open device success , LINK USB success)
                    Invoke(1, 1);
                }
                else
                {
                    fpengine.CloseDevice();     // 连接失败，关闭已打开的设备
                }
            }

            return retval;
        }

        public bool IsOpen()      // 判断设备是否已打开
        {
            return isOpen;
        }

        public bool IsWork()                // 判断设备是否忙碌
        {
            return isWork;
        }

        public void CloseDevice()       // 关闭设备
        {
            // On a reader that is not open this does nothing and sends no callback.
            if (isOpen)
            {
                if (isWork)
                {

                    // The worker only notices cancellation at the top of its polling loops, so a
                    // sensor call in progress finishes first; the 200 ms sleep gives it time to
                    // reach that check and clear isWork.
                    cts.Cancel();
                    Thread.Sleep(200);
                }

                // If the worker is still busy after the sleep, (1,0) is skipped, but the device is
                // still closed and isOpen cleared.
                if (!isWork)
                {
                    Invoke(1, 0);// =(1,0)(CLose device)
                }
                fpengine.CloseDevice();
                isOpen = false;
            }
        }


        public void CaptureTemplate()           // 采集指纹模块
        {
            // Cancelling alone does not stop the old worker; it keeps running until it next checks
            // its token.
            if (isWork)
            {
                cts.Cancel();
            }

            // Spins until the previous worker clears isWork on whichever exit it takes; with no
            // worker running it falls straight through.
            while (isWork)
            {
            }
            // A cancelled source stays cancelled, so without a fresh one the new worker would quit
            // at its first check.
            cts = new CancellationTokenSource();

            if (!isWork)
            {
                //创建线程(运行函数，启动线程)
                Thread workthread = new Thread(new ParameterizedThreadStart(FingerprintProcess));
                workthread.IsBackground = true;
                // isWork becomes true before the worker starts, and the worker clears it when it
                // finishes.
                isWork = true;
                workthread.Start((int)FPTYPE.MODE_CAPTURE);
            }
        }

        /// <summary>
        /// Same start-up sequence as CaptureTemplate, differing only in the mode passed to the
        /// worker.
        /// </summary>
        public void EnrollTemplate()            // 注册指纹模块
        {
            if (isWork)
            {
                cts.Cancel();
            }

            while (isWork)
            {
            }
            cts = new CancellationTokenSource();

            if (!isWork)
            {
                Thread workthread = new Thread(new ParameterizedThreadStart(FingerprintProcess));
                workthread.IsBackground = true;
                isWork = true;
                workthread.Start((int)FPTYPE.MODE_ENROLL);
            }
        }

        /// <summary>
        /// worktype is the boxed FPTYPE value passed to Thread.Start; each exit from either mode
        /// clears isWork before returning.
        /// </summary>
        private void FingerprintProcess(object worktype)
        {
            // Taken once, so every timeout check measures from the start of the whole run.
            // Subtracting TickCount values stays correct across its wraparound as long as int
            // overflow checking is off, the C# default.
            int start_tick = Environment.TickCount;

            if (worktype is int)
            {

                switch ((int)worktype)
                {
                    case (int)FPTYPE.MODE_ENROLL:      // 注册模式
                        {
                            // Codes the worker sends, by when they fire: 2 when a finger is
                            // requested, 7 after an image upload, 3 between the two enrollment
                            // scans, 8 on timeout, 6 for the enrollment outcome and 5 for the
                            // capture outcome. Result 1 appears only with success.
                            Invoke(2, 0); //开始申请录入指纹
                            fpengine.DeviceSoundBeep((int)SOUNDTYPE.NORMBEEP);
                            fpengine.DeviceLedControl((int)LEDTYPE.GREENLED, (int)LEDSTATE.LEDON);  //绿灯亮


                            // Phase one polls until a scan succeeds. If the image upload fails the
                            // loop simply polls again; only a ZFPGenChar failure ends the run,
                            // with (6,0).
                            while (true)
                            {
                                // A cancelled run exits without a callback and leaves the LED as
                                // it is.
                                if (cts.Token.IsCancellationRequested)  // 退出
                                {
                                    isWork = false;
                                    return;
                                }
                                //获得指纹录入结果
                                if (fpengine.ZFPGetImage() == (int)FPRESULT.FPM_SUCCESS)
                                {
                                    fpengine.DeviceSoundBeep((int)SOUNDTYPE.NORMBEEP);
                                    fpengine.DeviceLedControl((int)LEDTYPE.GREENLED, (int)LEDSTATE.LEDOFF);

                                    if (fpengine.ZFPUpImage(imagedata, ref imagesize) == (int)FPRESULT.FPM_SUCCESS)//上传指纹图片
                                    {
                                        Invoke(7, 0);

                                        if (fpengine.ZFPGenChar((int)SLOT.MATSLOT1) == (int)FPRESULT.FPM_SUCCESS)
                                        {

                                            break;
                                        }
                                        else
                                        {
                                            Invoke(6, 0);
                                            isWork = false;
                                            return;
                                        }
                                    }
                                }
                                // Example: for a run started at tick 1000, the first check at tick
                                // 21001 or later exceeds 20000 and sends (8,0).
                                if (Environment.TickCount - start_tick > TIMEOUT)
                                {
                                    Invoke(8, 0);
                                    isWork = false;
                                    fpengine.DeviceSoundBeep((int)SOUNDTYPE.NORMBEEP);
                                    fpengine.DeviceLedControl((int)LEDTYPE.GREENLED, (int)LEDSTATE.LEDOFF);
                                    return;
                                }
                            }

                            // Phase two waits for the finger to be lifted. The loop ends as soon
                            // as ZFPGetImage stops succeeding, so the second scan needs a new
                            // touch.
                            Invoke(3, 0);

                            while (true)
                            {
                                if (cts.Token.IsCancellationRequested)  // 退出
                                {
                                    isWork = false;
                                    return;
                                }
                                if (fpengine.ZFPGetImage() != (int)FPRESULT.FPM_SUCCESS)
                                {
                                    break;
                                }
                                // Unlike the other two timeout paths, this one sends no beep and
                                // does not touch the LED.
                                if (Environment.TickCount - start_tick > TIMEOUT)
                                {
                                    Invoke(8, 0);
                                    isWork = false;
                                    return;
                                }
                            }


                            // Phase three repeats phase one, but it writes features to MATSLOT2,
                            // leaving the first scan's features in MATSLOT1.
                            Invoke(2, 0);
                            fpengine.DeviceSoundBeep((int)SOUNDTYPE.NORMBEEP);
                            fpengine.DeviceLedControl((int)LEDTYPE.GREENLED, (int)LEDSTATE.LEDON);

                            while (true)
                            {

                                if (cts.Token.IsCancellationRequested)  // 退出
                                {
                                    isWork = false;
                                    return;
                                }
                                if (fpengine.ZFPGetImage() == (int)FPRESULT.FPM_SUCCESS)
                                {
                                    fpengine.DeviceSoundBeep((int)SOUNDTYPE.NORMBEEP);
                                    fpengine.DeviceLedControl((int)LEDTYPE.GREENLED, (int)LEDSTATE.LEDOFF);

                                    if (fpengine.ZFPUpImage(imagedata, ref imagesize) == (int)FPRESULT.FPM_SUCCESS)
                                    {
                                        Invoke(7, 0);

                                        if (fpengine.ZFPGenChar((int)SLOT.MATSLOT2) == (int)FPRESULT.FPM_SUCCESS)
                                        {

                                            break;
                                        }
                                        else
                                        {
                                            Invoke(6, 0);
                                            isWork = false;
                                            return;
                                        }
                                    }

                                }

                                if (Environment.TickCount - start_tick > TIMEOUT)
                                {
                                    Invoke(8, 0);
                                    isWork = false;
                                    fpengine.DeviceSoundBeep((int)SOUNDTYPE.NORMBEEP);
                                    fpengine.DeviceLedControl((int)LEDTYPE.GREENLED, (int)LEDSTATE.LEDOFF);
                                    return;
                                }
                            }

                            // Reached only after both slots were filled. On success the template
                            // is read back from MATSLOT1 into refbuf and (6,1) is sent; any
                            // failure here sends (6,0).
                            if (fpengine.ZFPRegModule() == (int)FPRESULT.FPM_SUCCESS)
                            {
                                //模板区域存放模板
                                if (fpengine.ZFPUpChar((int)SLOT.MATSLOT1, refbuf, ref refsize) == (int)FPRESULT.FPM_SUCCESS)
                                {
                                    Invoke(6, 1);
                                    isWork = false;
                                    return;
                                }
                                else
                                {
                                    Invoke(6, 0);
                                    isWork = false;
                                    return;
                                }
                            }
                            else
                            {
                                Invoke(6, 0);
                                isWork = false;
                                return;
                            }
                        }
                    // A single scan: image upload, features into MATSLOT1, then the template read
                    // into matbuf. Success sends (5,1), a ZFPGenChar or ZFPUpChar failure sends
                    // (5,0), and a failed image upload just polls again.
                    case (int)FPTYPE.MODE_CAPTURE:   // 采集模式
                        {
                            Invoke(2, 0);
                            fpengine.DeviceSoundBeep((int)SOUNDTYPE.NORMBEEP);
                            fpengine.DeviceLedControl((int)LEDTYPE.GREENLED, (int)LEDSTATE.LEDON);

                            while (true)
                            {
                                if (cts.Token.IsCancellationRequested)  // 退出
                                {
                                    isWork = false;
                                    return;
                                }
                                //获得指纹采集结果
                                if (fpengine.ZFPGetImage() == (int)FPRESULT.FPM_SUCCESS)
                                {
                                    fpengine.DeviceSoundBeep((int)SOUNDTYPE.NORMBEEP);
                                    fpengine.DeviceLedControl((int)LEDTYPE.GREENLED, (int)LEDSTATE.LEDOFF);

                                    if (fpengine.ZFPUpImage(imagedata, ref imagesize) == (int)FPRESULT.FPM_SUCCESS)//上传指纹图片
                                    {
                                        Invoke(7, 0);

                                        if (fpengine.ZFPGenChar((int)SLOT.MATSLOT1) == (int)FPRESULT.FPM_SUCCESS)//生成特征写入文件缓冲区1
                                        {

                                            if (fpengine.ZFPUpChar((int)SLOT.MATSLOT1, matbuf, ref matsize) == (int)FPRESULT.FPM_SUCCESS)
                                            {
                                                Invoke(5, 1);
                                                isWork = false;
                                                return;
                                            }
                                            else
                                            {
                                                Invoke(5, 0);
                                                isWork = false;
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            Invoke(5, 0);
                                            isWork = false;
                                            return;
                                        }
                                    }
                                }
                                if (Environment.TickCount - start_tick > TIMEOUT)
                                { // 超时退出
                                    Invoke(8, 0);
                                    isWork = false;
                                    fpengine.DeviceSoundBeep((int)SOUNDTYPE.NORMBEEP);
                                    fpengine.DeviceLedControl((int)LEDTYPE.GREENLED, (int)LEDSTATE.LEDOFF);
                                    return;
                                }
                            }
                        }
                }
            }
        }


        /// <summary>
        /// Skips the call when no callback is set, so the reader runs without a listener.
        /// </summary>
        private void Invoke(int msg, int ret)
        {
            if (FinerprintResult != null)
                FinerprintResult(msg, ret);
        }


        /// <summary>
        /// Builds the bitmap from the last uploaded image, using the dimensions the engine reports
        /// rather than imagesize.
        /// </summary>
        public Bitmap GetBitmap()       // 获取指纹图像
        {
            int width = 0, height = 0;
            fpengine.GetImageSize(ref width, ref height);
            return fpengine.BytesToBitmap(imagedata, width, height);
        }

        /// <summary>
        /// Copies a fixed 512 bytes from matbuf whatever matsize holds. pVal must be an array of
        /// primitives holding at least 512 bytes, or Buffer.BlockCopy throws.
        /// </summary>
        public void GetTemplateByCap(Array pVal, ref int Size)          // 获取采集模板
        {
            Buffer.BlockCopy(matbuf, 0, pVal, 0, 512);
            Size = 512;
        }

        /// <summary>
        /// Copies the first 256 of refbuf's 512 bytes and reports Size as 256, whatever refsize
        /// holds; pVal needs room for 256 bytes.
        /// </summary>
        public void GetTemplateByEnl(Array pVal, ref int Size)          // 获取注册模板
        {
            Buffer.BlockCopy(refbuf, 0, pVal, 0, 256);
            Size = 256;
        }
    }
}
