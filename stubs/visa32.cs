// Stand-in for the VISA library, the GPIB bus and the frequency counter on it; not the VISA library.
// It holds only the members that src/VISAExample.cs calls, written from those calls. Each call
// returns 0 for success and a negative status for failure. Two settings (environment variables):
//   VISA_STUB_INSTRUMENTS  the bus, read when a session opens: ';'-separated ADDRESS=IDN pairs.
//                          Unset, one counter: GPIB0::3=SIMULATED,53131A,0,1
//   VISA_STUB_SIGNAL       the signal on channel 1, read when a measurement starts: "LOW HIGH TAU"
//                          in volts, volts and seconds. Unset, "0 5 1e-6". A square wave from LOW to
//                          HIGH whose edges are first-order (RC) curves with time constant TAU.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

public static class visa32
{
	public const int VI_ATTR_TMO_VALUE = 1;

	const int StatusInvalidSession = -1, StatusNoInstrument = -2, StatusTimeout = -3, StatusBadReply = -4;

	/// <summary>An open session: a resource manager (Instrument null) or an instrument session.</summary>
	class Session
	{
		public int Rm;
		public Counter Instrument;
		public int Timeout;
	}

	static readonly Dictionary<int, Session> sessions = new Dictionary<int, Session>();
	// Every instrument met on the bus, by ADDRESS=IDN, so that it keeps its state between sessions.
	static readonly Dictionary<string, Counter> bus = new Dictionary<string, Counter>();
	static int lastSession = 0;

	public static int viOpenDefaultRM(out int sesn)
	{
		sesn = ++lastSession;
		sessions[sesn] = new Session();
		return 0;
	}

	public static int viOpen(int sesn, string rsrcName, int accessMode, int openTimeout, out int vi)
	{
		Session rm;
		vi = 0;
		if (!sessions.TryGetValue(sesn, out rm) || rm.Instrument != null)
			return StatusInvalidSession;
		string address = Regex.Replace(rsrcName.Trim().ToUpperInvariant(), "::INSTR$", "");
		string setting = Environment.GetEnvironmentVariable("VISA_STUB_INSTRUMENTS") ?? "GPIB0::3=SIMULATED,53131A,0,1";
		foreach (string pair in setting.Split(';'))
		{
			int equals = pair.IndexOf('=');
			if (equals < 0 || pair.Substring(0, equals).Trim().ToUpperInvariant() != address)
				continue;
			string key = address + "=" + pair.Substring(equals + 1).Trim();
			if (!bus.ContainsKey(key))
				bus[key] = new Counter(pair.Substring(equals + 1).Trim());
			vi = ++lastSession;
			sessions[vi] = new Session { Rm = sesn, Instrument = bus[key] };
			return 0;
		}
		return StatusNoInstrument;
	}

	public static int viClose(int vi)
	{
		Session session;
		if (!sessions.TryGetValue(vi, out session))
			return StatusInvalidSession;
		sessions.Remove(vi);
		// Closing a resource manager closes the sessions it opened.
		foreach (KeyValuePair<int, Session> open in new List<KeyValuePair<int, Session>>(sessions))
			if (open.Value.Rm == vi)
				sessions.Remove(open.Key);
		return 0;
	}

	public static int viSetAttribute(int vi, int attribute, int value)
	{
		Session session;
		if (!sessions.TryGetValue(vi, out session))
			return StatusInvalidSession;
		if (attribute == VI_ATTR_TMO_VALUE)
			session.Timeout = value;
		return 0;
	}

	public static int viPrintf(int vi, string format)
	{
		Counter counter = Instrument(vi);
		if (counter == null)
			return StatusInvalidSession;
		counter.Execute(format.TrimEnd('\n'));
		return 0;
	}

	/// <summary>"%Nt": appends the next reply with its "\n", at most N characters.</summary>
	public static int viScanf(int vi, string format, StringBuilder s)
	{
		string reply;
		int status = NextReply(vi, out reply);
		if (status == 0)
			s.Append(reply, 0, Math.Min(reply.Length, int.Parse(format.Trim('%', 't'), CultureInfo.InvariantCulture)));
		return status;
	}

	/// <summary>"%d": reads the next reply as an integer.</summary>
	public static int viScanf(int vi, string format, out short n)
	{
		string reply;
		n = 0;
		int status = NextReply(vi, out reply);
		if (status == 0 && !short.TryParse(reply.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
			return StatusBadReply;
		return status;
	}

	/// <summary>Device clear: drops the replies not yet read.</summary>
	public static int viClear(int vi)
	{
		Counter counter = Instrument(vi);
		if (counter == null)
			return StatusInvalidSession;
		counter.Replies.Clear();
		return 0;
	}

	static Counter Instrument(int vi)
	{
		Session session;
		return sessions.TryGetValue(vi, out session) ? session.Instrument : null;
	}

	/// <summary>Takes the next reply; with none waiting, the read times out at once.</summary>
	static int NextReply(int vi, out string reply)
	{
		Counter counter = Instrument(vi);
		reply = null;
		if (counter == null)
			return StatusInvalidSession;
		if (counter.Replies.Count == 0)
			return StatusTimeout;
		reply = counter.Replies.Dequeue();
		return 0;
	}

	/// <summary>The counter: runs SCPI commands, measures rise and fall time on channel 1.</summary>
	class Counter
	{
		public readonly Queue<string> Replies = new Queue<string>();
		readonly Queue<string> errors = new Queue<string>();
		readonly string idn;
		string function;
		readonly bool[] auto = new bool[2];
		readonly double[] percent = new double[2];
		readonly double[] volts = new double[2];
		double? result;          // the last completed measurement, in seconds
		bool pending;            // a measurement was started and has not completed
		int eventStatus;

		public Counter(string idn)
		{
			this.idn = idn;
			Reset();
		}

		/// <summary>Power-on state; the measurement is dropped.</summary>
		void Reset()
		{
			function = null;
			auto[0] = auto[1] = true;
			percent[0] = percent[1] = 50;
			volts[0] = volts[1] = 0;
			result = null;
			pending = false;
		}

		public void Execute(string message)
		{
			int space = message.Trim().IndexOf(' ');
			string header = (space < 0 ? message.Trim() : message.Trim().Substring(0, space)).ToUpperInvariant();
			string argument = space < 0 ? "" : message.Trim().Substring(space + 1).Trim();
			Match level = Regex.Match(header, "^SENSE:EVENT([12]):LEVEL:(ABSOLUTE:AUTO|RELATIVE|ABSOLUTE)$");
			double number;
			if (level.Success)
			{
				int e = level.Groups[1].Value == "1" ? 0 : 1;
				if (level.Groups[2].Value == "ABSOLUTE:AUTO")
					auto[e] = argument.ToUpperInvariant() == "ON";
				else if (!double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
					errors.Enqueue("-224,\"Illegal parameter value\"");
				else if (level.Groups[2].Value == "RELATIVE")
					percent[e] = number;
				else
					volts[e] = number;
				return;
			}
			switch (header)
			{
				case "*IDN?": Replies.Enqueue(idn + "\n"); break;
				case "*RST": Reset(); break;
				case "*CLS": eventStatus = 0; errors.Clear(); break;
				case "*SRE": case "*ESE": case "STATUS:PRESET": case "INPUT1:COUPLING": case "INPUT2:COUPLING": break;
				case "SENSE:FUNCTION:ON": function = argument.Trim('\'', '"').ToUpperInvariant(); break;
				case "INITIATE": Measure(); break;
				case "*OPC": if (!pending) eventStatus |= 1; break;
				case "*OPC?": Replies.Enqueue("1\n"); break;
				case "*ESR?": Replies.Enqueue(eventStatus + "\n"); eventStatus = 0; break;
				case "FETCH?":
					if (result.HasValue)
						Replies.Enqueue(result.Value.ToString("E6", CultureInfo.InvariantCulture) + "\n");
					else
						errors.Enqueue("-230,\"Data corrupt or stale\"");
					break;
				case "SYSTEM:ERROR?": Replies.Enqueue((errors.Count > 0 ? errors.Dequeue() : "+0,\"No error\"") + "\n"); break;
				default: errors.Enqueue("-113,\"Undefined header\""); break;
			}
		}

		/// <summary>Event 1 starts and event 2 stops the measurement on the signal's edge.</summary>
		void Measure()
		{
			string[] signal = (Environment.GetEnvironmentVariable("VISA_STUB_SIGNAL") ?? "0 5 1e-6").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			double low = double.Parse(signal[0], CultureInfo.InvariantCulture);
			double high = double.Parse(signal[1], CultureInfo.InvariantCulture);
			double tau = double.Parse(signal[2], CultureInfo.InvariantCulture);
			double l1 = auto[0] ? low + percent[0] / 100 * (high - low) : volts[0];
			double l2 = auto[1] ? low + percent[1] / 100 * (high - low) : volts[1];
			pending = true;
			if (l1 <= low || l1 >= high || l2 <= low || l2 >= high)
				return;
			if (function == ":XNONE:RISE:TIME 1" && l1 < l2)
				result = tau * Math.Log((high - l1) / (high - l2));
			else if (function == ":XNONE:FALL:TIME 1" && l1 > l2)
				result = tau * Math.Log((l1 - low) / (l2 - low));
			else
				return;
			pending = false;
		}
	}
}
