/*
 * Drives fpreader against a sensor file in a fresh temp directory and checks the exact order of
 * (type, result) callbacks for open, close, capture, enroll, timeout and cancellation. Each
 * callback first runs the swappable finger hook, which writes or deletes the sensor file to act as
 * a finger, then queues the pair for Expect to take in order. Templates are compared by content:
 * the same image gives the same bytes, and a mirrored ramp gives different ones.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

// fpengine's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace csdemo
{
    public class fpreadertests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string sensor;
        readonly fpreader reader = new fpreader();
        readonly BlockingCollection<int[]> got = new BlockingCollection<int[]>();
        Action<int, int> finger = (type, result) => { };    // moves the finger on a callback

        public fpreadertests()
        {
            Directory.CreateDirectory(dir);
            sensor = Path.Combine(dir, "finger.raw");
            Environment.SetEnvironmentVariable("FPENGINE_SENSOR", sensor);
            // The hook runs before the pair is queued, so the sensor file has already changed when
            // the test takes that event.
            reader.SetFinerprintResult((type, result) => { finger(type, result); got.Add(new[] { type, result }); });
        }

        public void Dispose()
        {
            reader.CloseDevice();
            Directory.Delete(dir, true);
        }

        // A grey ramp across the sensor; flip 255 mirrors it into another finger.
        static byte[] Finger(int flip)
        {
            // Each byte equals its column (i % 256, with 256 columns) XOR flip. At x = 200, flip 0
            // gives 200 and flip 255 gives 55.
            byte[] image = new byte[256 * 288];
            for (int i = 0; i < image.Length; i++)
                image[i] = (byte)(i % 256 ^ flip);
            return image;
        }

        void Expect(params int[] pairs)
        {
            for (int i = 0; i < pairs.Length; i += 2)
            {
                int[] next;
                // Each pair waits up to 30 seconds, so a missing callback fails the test instead
                // of hanging it.
                Assert.True(got.TryTake(out next, 30000), "no callback");
                Assert.Equal(new[] { pairs[i], pairs[i + 1] }, next);
            }
        }

        void Open()
        {
            Assert.True(reader.OpenDevice());
            Expect(1, 1);
        }

        byte[] Capture(byte[] image)
        {
            File.WriteAllBytes(sensor, image);
            reader.CaptureTemplate();
            // The expected order is prompt, image ready, then capture success.
            Expect(2, 0, 7, 0, 5, 1);
            byte[] template = new byte[512];
            int size = 0;
            reader.GetTemplateByCap(template, ref size);
            Assert.Equal(512, size);
            return template;
        }

        // The first placement is on the sensor; lifted on (3,0), second put on the next (2,0).
        void Enroll(byte[] second)
        {
            // The first type-2 prompt is for the finger already on the sensor. Only the second
            // prompt, after the lift on type 3, gets the new image.
            int prompts = 0;
            finger = (type, result) =>
            {
                if (type == 3)
                    File.Delete(sensor);
                if (type == 2 && ++prompts == 2)
                    File.WriteAllBytes(sensor, second);
            };
            reader.EnrollTemplate();
        }

        [Fact]
        public void OpenAndClose()
        {
            // With no sensor variable, open fails and no callback is queued.
            Environment.SetEnvironmentVariable("FPENGINE_SENSOR", null);
            Assert.False(reader.OpenDevice());
            Assert.Empty(got);

            Environment.SetEnvironmentVariable("FPENGINE_SENSOR", sensor);
            Open();
            Assert.True(reader.IsOpen());
            reader.CloseDevice();
            Expect(1, 0);
            Assert.False(reader.IsOpen());
            // A second close on a closed device must stay silent.
            reader.CloseDevice();
            Assert.Empty(got);
        }

        [Fact]
        public void CaptureGivesImageAndTemplate()
        {
            Open();
            byte[] template = Capture(Finger(0));
            Bitmap bitmap = reader.GetBitmap();
            Assert.Equal(new Size(256, 288), bitmap.Size);
            Assert.Equal(200, bitmap.GetPixel(200, 100).R);
            Assert.Equal(template, Capture(Finger(0)));
            Assert.NotEqual(template, Capture(Finger(255)));

            // An image with a single grey level has no contrast, so capture reports result 0.
            File.WriteAllBytes(sensor, new byte[256 * 288]);   // one grey level
            reader.CaptureTemplate();
            Expect(2, 0, 7, 0, 5, 0);
        }

        [Fact]
        public void EnrollMergesOneFinger()
        {
            Open();
            byte[] captured = Capture(Finger(0));
            Enroll(Finger(0));
            Expect(2, 0, 7, 0, 3, 0, 2, 0, 7, 0, 6, 1);
            byte[] template = new byte[512];
            int size = 0;
            reader.GetTemplateByEnl(template, ref size);
            // Averaging two identical templates leaves them unchanged, so the enrolled template
            // equals the captured one.
            Assert.Equal(captured.Take(size), template.Take(size));

            File.WriteAllBytes(sensor, Finger(0));
            // The mirrored second finger's cell averages differ too much from the first finger's,
            // so enroll fails.
            Enroll(Finger(255));
            Expect(2, 0, 7, 0, 3, 0, 2, 0, 7, 0, 6, 0);
        }

        [Fact]
        public void NoFingerTimesOut()
        {
            Open();
            reader.CaptureTemplate();
            Expect(2, 0, 8, 0);
        }

        [Fact]
        public void CaptureCancelsAWaitingEnroll()
        {
            Open();
            reader.EnrollTemplate();
            Expect(2, 0);
            reader.CaptureTemplate();
            Expect(2, 0);
            File.WriteAllBytes(sensor, Finger(0));
            // The waiting enroll is replaced: the finger produces a capture result, and no enroll
            // event follows within 500 ms.
            Expect(7, 0, 5, 1);
            int[] late;
            Assert.False(got.TryTake(out late, 500));
        }

        [Fact]
        public void CapturesInARowEachFinish()
        {
            Open();
            for (int i = 0; i < 50; i++)
            {
                Capture(Finger(0));
                int start = Environment.TickCount;
                // Busy-waits up to one second for the worker to go idle, so each capture must
                // fully finish before the next one starts.
                while (reader.IsWork() && Environment.TickCount - start < 1000) { }
                Assert.False(reader.IsWork());
            }
        }
    }
}
