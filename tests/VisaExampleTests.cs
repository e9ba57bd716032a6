/*
 * Drives the VisaExample form through its controls: each test shows the form, clicks a button
 * while a timer closes and counts any message boxes, then reads the list box lines and
 * VisaExample.Globls.connected. The address tests set VISA_STUB_INSTRUMENTS for one run and
 * restore it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using VISAExample;
using Xunit;

// The tests share VisaExample.Globls and the stand-in's bus, so they run one at a time.
public class VisaExampleTests
{
	static VisaExample Shown()
	{
		VisaExample form = new VisaExample();
		form.Show();
		return form;
	}

	static string[] Lines(VisaExample form)
	{
		return ((ListBox)form.Controls["listBox1"]).Items.Cast<object>().Select(item => item.ToString()).ToArray();
	}

	// Clicks a button of the form; the message boxes that the click shows are closed, and counted.
	static int Click(VisaExample form, string button)
	{
		// The set makes each box count once, even though the timer keeps ticking while the box
		// stays open.
		HashSet<Form> closed = new HashSet<Form>();
		// A Windows Forms timer ticks through the message loop that a modal message box runs, so
		// it can close boxes while PerformClick is still blocked.
		Timer closer = new Timer { Interval = 200 };
		closer.Tick += delegate
		{
			foreach (Form open in new List<Form>(Application.OpenForms.Cast<Form>()))
				if (open != form && closed.Add(open))
					open.Close();
		};
		closer.Start();
		((Button)form.Controls[button]).PerformClick();
		closer.Dispose();
		return closed.Count;
	}

	[Fact]
	public void StartAsksForTheSignal()
	{
		using (VisaExample form = new VisaExample())
			Assert.Equal(new[] { "Connect a 1kHz, 5V peak signal to Ch 1;", "then click on 'Make Measurements' button." }, Lines(form));
	}

	[Fact]
	public void SelectAddressListsTheId()
	{
		using (VisaExample form = Shown())
			for (int click = 0; click < 2; click++)   // the second closes the first session and opens another
			{
				Assert.Equal(0, Click(form, "SelectIO"));
				Assert.Equal(new[] { "Instrument ID is:", "SIMULATED,53131A,0,1" }, Lines(form));
				Assert.True(VisaExample.Globls.connected);
			}
	}

	[Theory]
	[InlineData("")]           // too short
	[InlineData("GPIB0::9")]   // nothing answers
	[InlineData("gpib0::22")]  // another model
	public void SelectAddressRefuses(string address)
	{
		// GPIB0::22 answers with a different model, so that refusal comes from the form's check of
		// the reply rather than from the bus.
		Environment.SetEnvironmentVariable("VISA_STUB_INSTRUMENTS", "GPIB0::3=SIMULATED,53131A,0,1;GPIB0::22=SIMULATED,34401A,0,1");
		try
		{
			using (VisaExample form = Shown())
			{
				form.Controls["ioType"].Text = address;
				Assert.Equal(1, Click(form, "SelectIO"));
				// After a refusal the address box goes back to GPIB0::3.
				Assert.Equal("GPIB0::3", form.Controls["ioType"].Text);
				Assert.False(VisaExample.Globls.connected);
			}
		}
		finally
		{
			Environment.SetEnvironmentVariable("VISA_STUB_INSTRUMENTS", null);
		}
	}

	[Fact]
	public void MakeMeasurementsListsTheFourReadings()
	{
		// These match tau·ln of the counter's level ratios for the default 0–5 V, 1 µs signal. For
		// example, a rise from 0.5 V to 4.5 V gives 1e-6·ln(4.5/0.5) = 2.197225e-6.
		double[] expected = { 1.845827e-6, 2.833213e-6, 2.197225e-6, 2.197225e-6 };
		// Clears the state a previous test left behind, so the first click has to open a session.
		VisaExample.Globls.connected = false;
		using (VisaExample form = Shown())
			for (int click = 0; click < 2; click++)   // the first opens the session, the second reuses it
			{
				Assert.Equal(0, Click(form, "GetReadings"));
				string[] lines = Lines(form);
				Assert.Equal(new[] { "Percent times.", "Rise Time: # Sec.", "Fall Time: # Sec.", "", "Level times.", "Rise Time: # Sec.", "Fall Time: # Sec.", "", "DONE!" },
					lines.Select(line => Regex.Replace(line, @"\S+(?= Sec\.)", "#")));
				double[] readings = lines.Where(line => line.EndsWith(" Sec.")).Select(line => double.Parse(line.Split(' ')[2], CultureInfo.InvariantCulture)).ToArray();
				// The tolerance is ±0.01%, because FETCH? replies in E6 format, which has seven
				// significant digits.
				for (int i = 0; i < expected.Length; i++)
					Assert.InRange(readings[i], expected[i] * 0.9999, expected[i] * 1.0001);
			}
	}
}
