using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

class DesktopCapture
{
	[DllImport("user32.dll")] static extern int GetSystemMetrics(int n);
	[DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr context);
	[DllImport("user32.dll")] static extern bool SetProcessDPIAware();
	delegate bool MonitorCallback(IntPtr monitor, IntPtr dc, ref Rect bounds, IntPtr data);
	[DllImport("user32.dll")] static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip,
		MonitorCallback callback, IntPtr data);
	[DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
	struct Rect { public int left, top, right, bottom; }
	struct MonitorInfo { public int size; public Rect monitor, work; public uint flags; }

	static List<object> ProbeMonitors() {
		var result = new List<object>();
		MonitorCallback callback = delegate(IntPtr monitor, IntPtr dc, ref Rect bounds, IntPtr data) {
			var info = new MonitorInfo { size = Marshal.SizeOf(typeof(MonitorInfo)) };
			if (GetMonitorInfo(monitor, ref info) &&
				info.monitor.right > info.monitor.left && info.monitor.bottom > info.monitor.top) {
				result.Add(new {
					left = info.monitor.left, top = info.monitor.top,
					width = info.monitor.right - info.monitor.left,
					height = info.monitor.bottom - info.monitor.top,
					primary = (info.flags & 1) != 0
				});
			}
			return result.Count < 16;
		};
		EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);
		GC.KeepAlive(callback);
		return result;
	}

	static int Number(Dictionary<string, object> d, string key) {
		return d.ContainsKey(key) ? Convert.ToInt32(d[key]) : 0;
	}
	static bool Bounds(int x, int y, int w, int h) {
		int vx = GetSystemMetrics(76), vy = GetSystemMetrics(77),
			vw = GetSystemMetrics(78), vh = GetSystemMetrics(79);
		return w > 0 && h > 0 && w <= 32768 && h <= 32768 &&
			x >= vx && y >= vy && (long)x + w <= (long)vx + vw && (long)y + h <= (long)vy + vh;
	}
	static volatile bool Running = true;
	static volatile int Fps = 8;
	static int WakeRequested;
	// One serializer for all commands.
	static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

	static void Main(string[] args) {
		try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { SetProcessDPIAware(); }
		if (args.Length == 1 && args[0] == "--self-test") {
			// Exercise the real validator with wrap/oversize inputs as well as
			// accepted bounds.
			if (Bounds(0, 0, 0, 0) || Bounds(int.MaxValue, 0, 2, 2)) {
				Environment.Exit(2);
			}
			HostDisplayWake.SelfTest();
			Console.WriteLine("Native capture and display-wake policy self-tests passed " +
				"(no screen captured or display awakened).");
			return;
		}
		// Diagnostic only: briefly wake the display and enumerate monitors
		// without holding a capture stream.
		if (args.Length == 1 && args[0] == "--wake-and-probe") {
			try {
				HostDesktop.Ensure();
				var timer = Stopwatch.StartNew();
				var wake = HostDisplayWake.ForCapture(() => timer.ElapsedMilliseconds);
				wake.Start();
				var monitors = ProbeMonitors();
				wake.Stop();
				Console.WriteLine(Json.Serialize(new { monitors = monitors }));
			} catch (Exception failure) {
				Console.Error.WriteLine(Json.Serialize(new {
					stage = "wake-probe",
					error = failure.GetType().Name,
				}));
				Environment.ExitCode = 1;
			}
			return;
		}
		var clock = Stopwatch.StartNew();
		var wakePolicy = HostDisplayWake.ForCapture(() => clock.ElapsedMilliseconds);
		// The covering finally spans the whole session so a display wake is
		// never left armed.
		string stage = "input-desktop";
		try {
		try {
		HostDesktop.Ensure();
		string line = Console.ReadLine();
		if (line == null || line.Length > 2048) throw new ArgumentException();
		var req = Json.Deserialize<Dictionary<string, object>>(line);
		int left = Number(req, "left"), top = Number(req, "top");
		int w = Number(req, "width"), h = Number(req, "height");
		// Wake the display and wait briefly for the requested bounds to
		// become valid.
		stage = "display-wake";
		wakePolicy.Start();
		while (Running && !Bounds(left, top, w, h) && clock.ElapsedMilliseconds < 3000) {
			wakePolicy.Tick();
			Thread.Sleep(100);
		}
		if (!Bounds(left, top, w, h)) throw new ArgumentException();
		stage = "capture-allocation";
		// Fit the output within 1920x1080, preserving the aspect ratio.
		double fit = Math.Min(1.0, Math.Min(1920.0 / w, 1080.0 / h));
		int outW = Math.Max(2, (int)(w * fit)), outH = Math.Max(2, (int)(h * fit));
		// Control stream: fps changes, and stdin EOF / "stop" ends the process.
		new Thread(delegate() {
			try { string cmd; while ((cmd = Console.ReadLine()) != null) {
				if (cmd.Length > 2048) break;
				var m = Json.Deserialize<Dictionary<string, object>>(cmd);
				if (m.ContainsKey("stop")) { Running = false; return; }
				if (m.ContainsKey("wake")) Interlocked.Exchange(ref WakeRequested, 1);
				if (m.ContainsKey("fps")) Fps = Math.Max(4, Math.Min(8, Number(m, "fps")));
			} } catch {} finally { Running = false; }
		}) { IsBackground = true }.Start();

		using (var full = new Bitmap(w, h, PixelFormat.Format24bppRgb))
		using (var scaled = new Bitmap(outW, outH, PixelFormat.Format24bppRgb))
		using (var gFull = Graphics.FromImage(full))
		using (var gOut = Graphics.FromImage(scaled))
		using (var ms = new MemoryStream())
		using (var stdout = new BinaryWriter(Console.OpenStandardOutput())) {
			gOut.InterpolationMode = InterpolationMode.HighQualityBicubic;
			gOut.CompositingMode = CompositingMode.SourceCopy;
			bool wakeRecovered = false;
			while (Running) {
				stage = "input-desktop";
				HostDesktop.Ensure();
				int pendingWake = Interlocked.Exchange(ref WakeRequested, 0);
				if (pendingWake == 1) wakePolicy.Start(); else wakePolicy.Tick();
				int start = Environment.TickCount;
				if (!Bounds(left, top, w, h)) throw new InvalidOperationException();
				stage = "screen-copy";
				try {
					gFull.CopyFromScreen(left, top, 0, 0, new Size(w, h), CopyPixelOperation.SourceCopy);
				} catch {
					// A just-woken display may expose a transiently invalid
					// capture source even after its monitor bounds have been
					// returned. Retry only this bounded startup interval; a
					// renewed or repeated failure remains fatal.
					if (!wakeRecovered && clock.ElapsedMilliseconds < 8000) {
						Thread.Sleep(100);
						continue;
					}
					throw;
				}
				if (outW == w && outH == h) gOut.DrawImageUnscaled(full, 0, 0);
				else gOut.DrawImage(full, new Rectangle(0, 0, outW, outH));
				stage = "frame-encode";
				ms.SetLength(0);
				scaled.Save(ms, ImageFormat.Png);
				if (ms.Length > 8 * 1024 * 1024) throw new InvalidOperationException();
				stdout.Write((int)ms.Length);
				stdout.Write(ms.GetBuffer(), 0, (int)ms.Length);
				stdout.Flush();
				wakeRecovered = true;
				int elapsed = unchecked(Environment.TickCount - start);
				int wait = 1000 / Fps - elapsed;
				if (wait > 0) Thread.Sleep(wait);
			}
		}
		} catch (Exception error) {
			Console.Error.WriteLine(Json.Serialize(new { stage = stage, error = error.GetType().Name }));
			Environment.ExitCode = 1;
		}
		} finally {
			wakePolicy.Stop();
		}
	}
}

// Keeps the calling thread attached to the current input desktop, closing the
// previously held handle after a switch.
internal static class HostDesktop
{
	[ThreadStatic]
	static IntPtr held;
	[ThreadStatic]
	static string name;

	[DllImport("user32.dll", SetLastError = true)]
	static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
	[DllImport("user32.dll", SetLastError = true)]
	static extern bool SetThreadDesktop(IntPtr desktop);
	[DllImport("user32.dll")]
	static extern bool CloseDesktop(IntPtr desktop);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern bool GetUserObjectInformation(
		IntPtr handle,
		int index,
		StringBuilder name,
		int length,
		out int needed);

	internal static void Ensure(Action leaving = null)
	{
		IntPtr desktop = OpenInputDesktop(0, false, 0x02000000);
		if (desktop == IntPtr.Zero)
			throw new InvalidOperationException("The active Windows desktop is unavailable.");
		var builder = new StringBuilder(256);
		int needed;
		if (!GetUserObjectInformation(desktop, 2, builder, 512, out needed)) {
			CloseDesktop(desktop);
			throw new InvalidOperationException("Windows desktop information is unavailable.");
		}
		string current = builder.ToString();
		if (name == current) {
			CloseDesktop(desktop);
			return;
		}
		// On a real switch, let the caller act before leaving the previous desktop.
		if (leaving != null) leaving();
		if (!SetThreadDesktop(desktop)) {
			CloseDesktop(desktop);
			throw new InvalidOperationException("Windows could not attach the Host worker to the active desktop.");
		}
		if (held != IntPtr.Zero) CloseDesktop(held);
		held = desktop;
		name = current;
	}
}

// Display wake policy for an active capture: powers the display on at a few
// fixed startup times, then periodically resets the system and display
// requirement flags until stopped.
internal sealed class HostDisplayWake
{
	const uint Required = 1u | 2u; // ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED.
	static readonly long[] StartupTimes = new long[] { 0, 1000, 3000 };
	readonly Func<long> clock;
	readonly Action<uint, bool> apply;
	bool active;
	int attempt;
	long started;
	long lastReset;

	[DllImport("kernel32.dll")]
	static extern uint SetThreadExecutionState(uint flags);

	[DllImport("user32.dll", SetLastError = true)]
	static extern bool PostMessage(IntPtr window, uint message, IntPtr command, IntPtr value);

	internal HostDisplayWake(Func<long> now, Action<uint, bool> request)
	{
		clock = now;
		apply = request;
	}

	internal static HostDisplayWake ForCapture(Func<long> now)
	{
		return new HostDisplayWake(now, delegate(uint flags, bool powerOn) {
			SetThreadExecutionState(flags);
			// Also broadcast the monitor power command; -1 turns the display on.
			if (powerOn) PostMessage(new IntPtr(0xffff), 0x112, new IntPtr(0xf170), new IntPtr(-1));
		});
	}

	internal void Start()
	{
		long current = clock();
		// Coalesce repeated requests within one second.
		if (active && current - started < 1000) return;
		active = true;
		started = current;
		attempt = 0;
		Tick();
	}

	internal void Tick()
	{
		if (!active) return;
		long current = clock();
		// Power-on happens only at the fixed startup times; afterwards only the
		// periodic flag reset remains.
		bool power = attempt < StartupTimes.Length && current - started >= StartupTimes[attempt];
		if (power || current - lastReset >= 10000) {
			if (power) attempt++;
			lastReset = current;
			try { apply(Required, power); } catch { }
		}
	}

	internal void Stop()
	{
		active = false;
	}

	// Directly exercise timer, start coalescing, bounded startup escalation,
	// teardown, and absence of a post-stop restart against native flags.
	internal static void SelfTest()
	{
		long now = 0;
		var calls = new List<bool>();
		var policy = new HostDisplayWake(() => now, delegate(uint flags, bool powerOn) {
			if (flags != Required) throw new Exception("Invalid wake policy flags.");
			calls.Add(powerOn);
		});
		policy.Tick();
		if (calls.Count != 0) throw new Exception("Idle wake.");
		policy.Start();
		now = 500; policy.Tick();
		if (calls.Count != 1) throw new Exception("Unbounded startup wake.");
		now = 1000; policy.Tick();
		now = 3000; policy.Tick();
		now = 9999; policy.Tick();
		if (calls.Count != 3 || !calls[0] || !calls[1] || !calls[2])
			throw new Exception("Missing bounded startup wake.");
		now = 13000; policy.Tick();
		// The periodic active-capture reset is deliberately flag-only.
		if (calls.Count != 4 || calls[3]) throw new Exception("Missing active capture timer reset.");
		policy.Stop();
		now = 60000; policy.Tick();
		if (calls.Count != 4) throw new Exception("Wake continued after capture stopped.");
		policy.Start();
		if (calls.Count != 5 || !calls[4]) throw new Exception("New capture did not wake.");
		var unavailable = new HostDisplayWake(() => now, delegate(uint flags, bool powerOn) {
			throw new Exception("Unavailable display API.");
		});
		unavailable.Start();
		unavailable.Stop();
	}
}
