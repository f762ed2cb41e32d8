using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ElvoLor;
using Xunit;

public class KeplerConsoleTests
{
    // The console program's job, run as a user runs it: it opens the first camera (the stand-in's
    // Kepler KL400, 2048 x 2048), saves three frames taken with the shutter open as raw, LDR and
    // HDR files in the folder C:\TEMP\ (a plain folder name under Mono), closes the camera and
    // waits for a key.
    [Fact]
    public void SavesThreeFramesThenWaitsForAKey()
    {
        var folder = TestEnvironment.NewRoot("KeplerConsole");
        Directory.CreateDirectory(folder);
        try
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KeplerTestConsoleApplication.exe") + "\"")
            {
                WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["LANVENO_CAMERA_MODEL"] = "400";
            string output;
            using (var program = Process.Start(start))
            {
                program.StandardInput.WriteLine("x");
                output = program.StandardOutput.ReadToEnd();
                Assert.True(program.WaitForExit(60000));
            }

            Assert.Contains("Name = LANVENO Kepler KL400", output);
            Assert.Equal(2, output.Split('\n').Count(x => x.Trim() == "Result = 0"));
            Assert.EndsWith("Press any key...", output.Trim());
            var frames = Path.Combine(folder, "C:\\TEMP\\");
            var ldr = Enumerable.Range(0, 3).Select(i => File.ReadAllBytes(Path.Combine(frames, $"frame-{i}.ldr"))).ToArray();
            foreach (var i in Enumerable.Range(0, 3))
            {
                Assert.Equal(2048 * 2048 * 2, ldr[i].Length);
                Assert.Equal(ldr[i].Length, new FileInfo(Path.Combine(frames, $"frame-{i}.hdr")).Length);
                Assert.True(new FileInfo(Path.Combine(frames, $"frame-{i}.raw")).Length > ldr[i].Length);
                // Light: the pixels rise well above the bias.
                var pixels = Enumerable.Range(0, 2048 * 2048).Select(p => BitConverter.ToUInt16(ldr[i], 2 * p)).ToArray();
                Assert.True(pixels.Max() > pixels.Min() + 1000);
            }
            // Each frame is a new one: the stand-in's light moves with its frame counter.
            Assert.NotEqual(ldr[0], ldr[1]);
            Assert.NotEqual(ldr[1], ldr[2]);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    // The camera class the program runs on: closed and opened again it still works, and a binning
    // set after the buffer was made is the one the frame is taken with.
    [Fact]
    public void ReopenedCameraTakesItsFrameAtTheNewBinning()
    {
        var camera = new LanvenoProCamera(0);
        camera.Open(true);
        camera.Close();
        camera.Open(true);
        var buffer = camera.CreateBuffer();
        camera.BinX = 2;
        camera.CaptureStart(1, buffer);
        camera.GetVideoFrame(buffer);
        camera.CaptureStop();
        camera.Close();
        Assert.Equal(2, new LanvenoProFrameMetadata(FPRODEVICETYPE.GSENSE4040, buffer.Data).HorizontalBinning);
    }
}
