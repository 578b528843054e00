// Stand-in for the camera SDK (a device): it simulates two cameras, a colour USB3 camera with
// hardware ROI, cooler and RAW12, and a mono USB2 camera with RAW16. Each open camera makes real
// frames (a gradient with a moving spot) on its own thread. No code of a camera maker is used.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

public class Omegonprocam : IDisposable
{
    [Flags]
    public enum eFLAG : ulong
    {
        FLAG_ROI_HARDWARE = 0x1,
        FLAG_MONO = 0x2,
        FLAG_USB30 = 0x4,
        FLAG_USB30_OVER_USB20 = 0x8,
        FLAG_RAW10 = 0x10,
        FLAG_RAW12 = 0x20,
        FLAG_RAW14 = 0x40,
        FLAG_RAW16 = 0x80,
        FLAG_TEC_ONOFF = 0x100,
        FLAG_GETTEMPERATURE = 0x200,
        FLAG_FAN = 0x400,
        FLAG_CG = 0x800
    }

    public enum eOPTION
    {
        /// <summary>1: raw one-channel frames (Bayer mosaic on a colour camera); 0: processed.</summary>
        OPTION_RAW,
        /// <summary>Processed colour frames, B, G, R per pixel: 0 with 8 bits, 1 with 16 bits a channel.</summary>
        OPTION_RGB,
        /// <summary>Sensor bit depth: 8 or a flagged raw depth. Deeper samples fill 16 bits.</summary>
        OPTION_BITDEPTH,
        /// <summary>0: frames stream; 1: a frame per trigger.</summary>
        OPTION_TRIGGER,
        /// <summary>Binning factor 1..4.</summary>
        OPTION_BINNING,
        /// <summary>Cooler 0 off, 1 on.</summary>
        OPTION_TEC,
        /// <summary>Cooler target in 0.1 °C.</summary>
        OPTION_TECTARGET,
        /// <summary>Conversion gain 0 low, 1 high.</summary>
        OPTION_CG
    }

    public enum eEVENT
    {
        /// <summary>About every 100 ms while a frame exposes; see get_ExposureProgress.</summary>
        EVENT_EXPOSING,
        /// <summary>A frame is ready; see PullImageV2.</summary>
        EVENT_IMAGE
    }

    public delegate void DelegateEventCallback(eEVENT nEvent);

    public class ModelV2
    {
        public string name;
        public ulong flag;
        public int maxwidth;
        public int maxheight;
    }

    public class DeviceV2
    {
        public string id;
        public string displayname;
        public ModelV2 model;
    }

    public struct FrameInfoV2
    {
        public int width;
        public int height;
        /// <summary>Bytes of the frame, rows without padding.</summary>
        public int size;
        public uint seq;
    }

    static readonly DeviceV2[] devices =
    {
        new DeviceV2 { id = "sim-colour-1", displayname = "Simulated Colour Camera", model = new ModelV2 { name = "Simulated Colour Camera", maxwidth = 1280, maxheight = 960,
            flag = (ulong)(eFLAG.FLAG_ROI_HARDWARE | eFLAG.FLAG_USB30 | eFLAG.FLAG_RAW12 | eFLAG.FLAG_TEC_ONOFF | eFLAG.FLAG_GETTEMPERATURE | eFLAG.FLAG_FAN | eFLAG.FLAG_CG) } },
        new DeviceV2 { id = "sim-mono-1", displayname = "Simulated Mono Camera(USB2.0)", model = new ModelV2 { name = "Simulated Mono Camera", maxwidth = 640, maxheight = 480,
            flag = (ulong)(eFLAG.FLAG_MONO | eFLAG.FLAG_RAW16) } }
    };
    static readonly HashSet<string> openIds = new HashSet<string>();
    const double AMBIENT = 20;

    readonly DeviceV2 dev;
    readonly object sync = new object();
    int raw = 1, rgb = 0, bitDepth = 8, trigger = 0, binning = 1, tec = 0, tecTarget = 0, cg = 0, gamma = 100;
    uint expoTime = 10000;
    ushort gain = 100;
    int roiX, roiY, roiW, roiH;
    double temperature = AMBIENT;
    DateTime temperatureTime = DateTime.Now;
    bool running, closed, exposing, endNow, cancelNow;
    int pendingTriggers, generation;
    double progressElapsed, progressTotal;
    byte[] frame;
    FrameInfoV2 frameInfo;
    uint seq;

    Omegonprocam(DeviceV2 dev)
    {
        this.dev = dev;
        roiW = dev.model.maxwidth;
        roiH = dev.model.maxheight;
    }

    public static uint MAKEFOURCC(char a, char b, char c, char d)
    {
        return (uint)(byte)a | ((uint)(byte)b << 8) | ((uint)(byte)c << 16) | ((uint)(byte)d << 24);
    }

    public static DeviceV2[] EnumV2()
    {
        return (DeviceV2[])devices.Clone();
    }

    /// <summary>
    /// Null for an unknown id or a camera that is open and not yet closed.
    /// </summary>
    public static Omegonprocam Open(string id)
    {
        lock (openIds)
        {
            foreach (var dev in devices)
            {
                if (dev.id == id && openIds.Add(id))
                {
                    return new Omegonprocam(dev);
                }
            }
        }
        return null;
    }

    bool has(eFLAG flag)
    {
        return (dev.model.flag & (ulong)flag) != 0;
    }

    public bool put_Option(eOPTION option, int value)
    {
        lock (sync)
        {
            switch (option)
            {
                case eOPTION.OPTION_RAW: raw = value != 0 ? 1 : 0; break;
                case eOPTION.OPTION_RGB: rgb = value != 0 ? 1 : 0; break;
                case eOPTION.OPTION_BITDEPTH:
                    if (value != 8 && !(value == 10 && has(eFLAG.FLAG_RAW10)) && !(value == 12 && has(eFLAG.FLAG_RAW12))
                        && !(value == 14 && has(eFLAG.FLAG_RAW14)) && !(value == 16 && has(eFLAG.FLAG_RAW16))) return false;
                    bitDepth = value;
                    break;
                case eOPTION.OPTION_TRIGGER: trigger = value != 0 ? 1 : 0; break;
                case eOPTION.OPTION_BINNING:
                    if (value < 1 || value > 4) return false;
                    binning = value;
                    break;
                case eOPTION.OPTION_TEC:
                case eOPTION.OPTION_TECTARGET:
                    if (!has(eFLAG.FLAG_TEC_ONOFF)) return false;
                    updateTemperature();
                    if (option == eOPTION.OPTION_TEC) tec = value != 0 ? 1 : 0; else tecTarget = value;
                    break;
                case eOPTION.OPTION_CG:
                    if (!has(eFLAG.FLAG_CG)) return false;
                    cg = value != 0 ? 1 : 0;
                    break;
            }
            Monitor.PulseAll(sync);
            return true;
        }
    }

    public bool get_Option(eOPTION option, out int value)
    {
        lock (sync)
        {
            int[] values = { raw, rgb, bitDepth, trigger, binning, tec, tecTarget, cg };
            value = values[(int)option];
            return true;
        }
    }

    public bool get_Size(out int width, out int height)
    {
        width = dev.model.maxwidth;
        height = dev.model.maxheight;
        return true;
    }

    /// <summary>
    /// FourCC of the raw layout: RGGB on the colour camera, YYYY on the mono camera.
    /// </summary>
    public bool get_RawFormat(out uint fourCC)
    {
        fourCC = has(eFLAG.FLAG_MONO) ? MAKEFOURCC('Y', 'Y', 'Y', 'Y') : MAKEFOURCC('R', 'G', 'G', 'B');
        return true;
    }

    /// <summary>
    /// Exposure in microseconds. A shorter time also shortens the frame that is exposing.
    /// </summary>
    public bool put_ExpoTime(uint time)
    {
        lock (sync)
        {
            expoTime = Math.Max(100, Math.Min(time, 3600000000u));
            Monitor.PulseAll(sync);
            return true;
        }
    }

    public bool get_ExpoTime(out uint time)
    {
        lock (sync)
        {
            time = expoTime;
            return true;
        }
    }

    public bool get_ExpTimeRange(out uint min, out uint max, out uint def)
    {
        min = 100;
        max = 3600000000u;
        def = 10000;
        return true;
    }

    /// <summary>
    /// Analog gain in percent, 100 (1x) to 1600 (16x); it brightens the frames.
    /// </summary>
    public bool put_ExpoAGain(ushort percent)
    {
        lock (sync)
        {
            gain = Math.Max((ushort)100, Math.Min(percent, (ushort)1600));
            return true;
        }
    }

    public bool get_ExpoAGain(out ushort percent)
    {
        lock (sync)
        {
            percent = gain;
            return true;
        }
    }

    /// <summary>
    /// Gamma of processed frames, 20..180 (100 is linear).
    /// </summary>
    public bool put_Gamma(int value)
    {
        lock (sync)
        {
            gamma = Math.Max(20, Math.Min(value, 180));
            return true;
        }
    }

    public bool get_Gamma(out int value)
    {
        lock (sync)
        {
            value = gamma;
            return true;
        }
    }

    /// <summary>
    /// Hardware ROI in sensor pixels, offsets and sizes made even and kept on the sensor; all
    /// zero returns to the full frame. False without hardware ROI.
    /// </summary>
    public bool put_Roi(int x, int y, int width, int height)
    {
        if (!has(eFLAG.FLAG_ROI_HARDWARE)) return false;
        lock (sync)
        {
            if (width == 0 && height == 0)
            {
                x = y = 0;
                width = dev.model.maxwidth;
                height = dev.model.maxheight;
            }
            roiW = Math.Max(16, Math.Min(width, dev.model.maxwidth)) & ~1;
            roiH = Math.Max(16, Math.Min(height, dev.model.maxheight)) & ~1;
            roiX = Math.Max(0, Math.Min(x, dev.model.maxwidth - roiW)) & ~1;
            roiY = Math.Max(0, Math.Min(y, dev.model.maxheight - roiH)) & ~1;
            return true;
        }
    }

    public bool get_Roi(out int x, out int y, out int width, out int height)
    {
        lock (sync)
        {
            x = roiX;
            y = roiY;
            width = roiW;
            height = roiH;
            return true;
        }
    }

    /// <summary>
    /// Sensor temperature in 0.1 °C; it drifts towards the target while the cooler is on, else
    /// towards ambient.
    /// </summary>
    public bool get_Temperature(out short temp)
    {
        lock (sync)
        {
            updateTemperature();
            temp = (short)Math.Round(temperature * 10);
            return has(eFLAG.FLAG_GETTEMPERATURE);
        }
    }

    void updateTemperature()
    {
        var now = DateTime.Now;
        double goal = tec == 1 ? tecTarget / 10.0 : AMBIENT;
        temperature = goal + (temperature - goal) * Math.Exp(-(now - temperatureTime).TotalSeconds / 20);
        temperatureTime = now;
    }

    /// <summary>
    /// Starts the frame thread: frames stream, or wait for Trigger in trigger mode. The callback
    /// runs on that thread.
    /// </summary>
    public bool StartPullModeWithCallback(DelegateEventCallback callback)
    {
        lock (sync)
        {
            if (running || closed) return false;
            running = true;
            pendingTriggers = 0;
            int gen = ++generation;
            new Thread(() => run(callback, gen)) { IsBackground = true, Name = "Simulated camera " + dev.id }.Start();
            return true;
        }
    }

    /// <summary>
    /// In trigger mode, nNumber more frames; 0 drops the frame that is exposing and the pending
    /// triggers (no frame for them).
    /// </summary>
    public bool Trigger(ushort nNumber)
    {
        lock (sync)
        {
            if (nNumber == 0)
            {
                pendingTriggers = 0;
                cancelNow = exposing;
            }
            else
            {
                pendingTriggers += nNumber;
            }
            Monitor.PulseAll(sync);
            return true;
        }
    }

    /// <summary>
    /// Ends the frame that is exposing now and delivers it; false when none is exposing.
    /// </summary>
    public bool EndExposure()
    {
        lock (sync)
        {
            endNow = exposing;
            Monitor.PulseAll(sync);
            return exposing;
        }
    }

    /// <summary>
    /// Elapsed and total time of the frame that is exposing, in microseconds.
    /// </summary>
    public bool get_ExposureProgress(out uint elapsed, out uint total)
    {
        lock (sync)
        {
            elapsed = (uint)(progressElapsed * 1000);
            total = (uint)(progressTotal * 1000);
            return exposing;
        }
    }

    /// <summary>
    /// Copies the last frame into pImageData (bufferSize bytes at least). With IntPtr.Zero it
    /// only tells the frame's size.
    /// </summary>
    public bool PullImageV2(IntPtr pImageData, int bufferSize, out FrameInfoV2 info)
    {
        lock (sync)
        {
            info = frameInfo;
            if (frame == null || (pImageData != IntPtr.Zero && bufferSize < info.size)) return false;
            if (pImageData != IntPtr.Zero) Marshal.Copy(frame, 0, pImageData, info.size);
            return true;
        }
    }

    /// <summary>
    /// Stops the frame thread; the frame that is exposing is dropped.
    /// </summary>
    public bool Stop()
    {
        lock (sync)
        {
            running = false;
            Monitor.PulseAll(sync);
            return true;
        }
    }

    /// <summary>
    /// Stops and releases the camera, so Open works again.
    /// </summary>
    public void Close()
    {
        Stop();
        lock (sync)
        {
            if (closed) return;
            closed = true;
        }
        lock (openIds)
        {
            openIds.Remove(dev.id);
        }
    }

    public void Dispose()
    {
        Close();
    }

    void run(DelegateEventCallback callback, int gen)
    {
        // A thread of an earlier start ends even when the camera was started again.
        Func<bool> alive = () => running && generation == gen;
        while (true)
        {
            lock (sync)
            {
                while (alive() && trigger == 1 && pendingTriggers == 0) Monitor.Wait(sync);
                if (!alive()) return;
                if (trigger == 1) pendingTriggers--;
                exposing = true;
                endNow = cancelNow = false;
            }
            var start = DateTime.Now;
            double nextTick = 100;
            bool deliver;
            while (true)
            {
                bool tick = false;
                lock (sync)
                {
                    double elapsed = (DateTime.Now - start).TotalMilliseconds, total = expoTime / 1000.0;
                    progressElapsed = Math.Min(elapsed, total);
                    progressTotal = total;
                    if (!alive() || cancelNow || endNow || elapsed >= total)
                    {
                        deliver = alive() && !cancelNow;
                        exposing = false;
                        break;
                    }
                    if (elapsed >= nextTick)
                    {
                        tick = true;
                        nextTick += 100;
                    }
                    else
                    {
                        Monitor.Wait(sync, TimeSpan.FromMilliseconds(Math.Min(nextTick, total) - elapsed));
                    }
                }
                if (tick) callback(eEVENT.EVENT_EXPOSING);
            }
            if (deliver)
            {
                makeFrame();
                callback(eEVENT.EVENT_IMAGE);
            }
        }
    }

    /// <summary>
    /// Draws the frame at the current format, ROI and binning: red rises to the right, green
    /// downwards, blue falls diagonally, mono is their mean, and a bright spot circles the
    /// centre. Raw colour frames are an RGGB mosaic of it.
    /// </summary>
    void makeFrame()
    {
        int w, h, ch, bps, bin, x0, y0, depth;
        bool mono = has(eFLAG.FLAG_MONO), isRaw;
        double exponent;
        ushort g;
        uint n;
        lock (sync)
        {
            isRaw = raw == 1 || mono;
            bin = binning;
            x0 = roiX;
            y0 = roiY;
            w = roiW / bin;
            h = roiH / bin;
            ch = isRaw ? 1 : 3;
            bps = (isRaw ? bitDepth > 8 : rgb == 1) ? 2 : 1;
            depth = bitDepth;
            exponent = isRaw ? 1 : 100.0 / gamma;
            g = gain;
            n = ++seq;
        }
        // Lookup from a level 0..4095 to the sample: gain, gamma, then the bit depth (samples
        // deeper than 8 bits fill the 16-bit range).
        var lut = new int[4096];
        int drop = bps == 2 ? 16 - depth : 0;
        for (int i = 0; i < lut.Length; i++)
        {
            int v = (int)Math.Round(Math.Pow(Math.Min(1, i / 4095.0 * g / 100), exponent) * (bps == 2 ? 65535 : 255));
            int q = v >> drop;
            lut[i] = drop == 0 ? v : (q << drop) | (q >> (depth - drop));
        }
        int W = dev.model.maxwidth, H = dev.model.maxheight;
        double cx = W * (0.5 + 0.25 * Math.Cos(n * 0.1)), cy = H * (0.5 + 0.25 * Math.Sin(n * 0.1)), r2 = H * H / 144.0;
        var data = new byte[w * h * ch * bps];
        int k = 0;
        for (int y = 0; y < h; y++)
        {
            int sy = y0 + y * bin;
            double v = (double)sy / H, dy2 = (sy - cy) * (sy - cy);
            for (int x = 0; x < w; x++)
            {
                int sx = x0 + x * bin;
                double u = (double)sx / W, spot = (sx - cx) * (sx - cx) + dy2 < r2 ? 1 : 0;
                for (int c = 0; c < ch; c++)
                {
                    // c: 0 blue, 1 green, 2 red; raw frames take the mosaic's colour.
                    int colour = mono ? 3 : ch == 3 ? c : (y & 1) == 0 ? ((x & 1) == 0 ? 2 : 1) : ((x & 1) == 0 ? 1 : 0);
                    double level = (colour == 2 ? u : colour == 1 ? v : colour == 0 ? 1 - (u + v) / 2 : (u + v) / 2) + spot;
                    int s = lut[Math.Min(4095, (int)(level * 4095))];
                    data[k++] = (byte)s;
                    if (bps == 2) data[k++] = (byte)(s >> 8);
                }
            }
        }
        lock (sync)
        {
            frame = data;
            frameInfo = new FrameInfoV2 { width = w, height = h, size = data.Length, seq = n };
        }
    }
}
