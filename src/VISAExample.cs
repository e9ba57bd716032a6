/*
 * Runs a Windows Forms front end that drives a frequency counter over VISA to take four
 * edge-timing readings. Select Address calls OpenPort, which opens a resource manager and an
 * instrument session into the shared Globls fields and accepts the instrument only after checking
 * its identification reply. Make Measurements calls RunProgram, which opens the port itself if
 * needed, resets the counter, then measures rise and fall time with percent levels and again with
 * absolute levels, checking the error queue after each. Each measurement sends its setup through
 * SendCmd, waits through *OPC? and *OPC polling, and reads its result with GetData. An I/O
 * failure, exception, timeout or queued instrument error ends the process through End_Prog or
 * Check_Error.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
			
namespace VISAExample
{
	/// <summary>

	/// This program uses VISA calls to measure the rise and fall times of a signal

	/// on a frequency counter, first with percent levels and then with absolute

	/// levels, and lists the readings on screen.

	/// </summary>
	/// 
	public class VisaExample : System.Windows.Forms.Form
	{
		#region Globals
		/// <summary>
		/// State shared by every method: errorStatus holds the status of the latest VISA call,
		/// where negative means failure; videfaultRM and vi hold the resource manager and
		/// instrument session handles; connected becomes true only after OpenPort has verified the
		/// instrument, and it decides whether End_Prog and a later OpenPort close those sessions.
		/// </summary>
		public class Globls
		{
			static public int errorStatus;
			static public int videfaultRM = 0;
			static public int vi = 0;
			static public bool connected = false;
		}
		#endregion
			/// <summary>Required designer variable.</summary>
			private System.Windows.Forms.Button GetReadings;
			private System.Windows.Forms.ListBox listBox1;
			private System.Windows.Forms.Button EndProg;
			/// <summary>
			/// Holds the typed VISA address; OpenPort uppercases it and appends "::INSTR", and each
			/// of OpenPort's rejection paths resets it to GPIB0::3.
			/// </summary>
			private System.Windows.Forms.TextBox ioType;
			private System.Windows.Forms.Button SelectIO;
			private System.Windows.Forms.Label label1;
			private System.ComponentModel.Container components = null;
			public  VisaExample()
			{
				//
				// Required for Windows Form Designer support
				//
				InitializeComponent();
                // These instructions remain only until RunProgram's first measurement clears the
                // list.
                listBox1.Items.Add("Connect a 1kHz, 5V peak signal to Ch 1;");
                listBox1.Items.Add("then click on 'Make Measurements' button.");
			}

			/// <summary>Clean up any resources being used.</summary>
			protected override void Dispose( bool disposing )
			{
				// Only a managed dispose releases the designer container; the VISA sessions are
				// closed by End_Prog or Check_Error, not here.
				if( disposing )
				{
					if(components != null)
						components.Dispose();
				}
				base.Dispose( disposing );
			}
			#region Windows Form Designer generated code

			/// <summary>
			/// Required method for Designer support - do not modify

			/// the contents of this method with the code editor.

			/// </summary>

			private void InitializeComponent()

			{

                this.GetReadings = new System.Windows.Forms.Button();

                this.listBox1 = new System.Windows.Forms.ListBox();

                this.EndProg = new System.Windows.Forms.Button();

                this.ioType = new System.Windows.Forms.TextBox();

                this.SelectIO = new System.Windows.Forms.Button();

                this.label1 = new System.Windows.Forms.Label();

                this.SuspendLayout();

                //

                // GetReadings

                //

                this.GetReadings.Location = new System.Drawing.Point(96, 80);

                this.GetReadings.Name = "GetReadings";

                this.GetReadings.Size = new System.Drawing.Size(120, 32);

                this.GetReadings.TabIndex = 0;

                this.GetReadings.Text = "Make Measurements";

                this.GetReadings.Click += new System.EventHandler(this.GetReadings_Click);

                //

                // listBox1

                //

                this.listBox1.Location = new System.Drawing.Point(12, 120);

                this.listBox1.Name = "listBox1";

                this.listBox1.Size = new System.Drawing.Size(288, 147);

                this.listBox1.TabIndex = 2;

                //

                // EndProg

                //

                this.EndProg.Location = new System.Drawing.Point(96, 280);

                this.EndProg.Name = "EndProg";

                this.EndProg.Size = new System.Drawing.Size(120, 32);

                this.EndProg.TabIndex = 1;

                this.EndProg.Text = "Exit";

                this.EndProg.Click += new System.EventHandler(this.EndProg_Click);

                //

                // ioType

                //

                this.ioType.Location = new System.Drawing.Point(56, 48);

                this.ioType.Name = "ioType";

                this.ioType.Size = new System.Drawing.Size(64, 20);

                this.ioType.TabIndex = 3;

                this.ioType.Text = "GPIB0::3";

                //

                // SelectIO

                //

                this.SelectIO.Location = new System.Drawing.Point(136, 40);

                this.SelectIO.Name = "SelectIO";

                this.SelectIO.Size = new System.Drawing.Size(120, 32);

                this.SelectIO.TabIndex = 4;

                this.SelectIO.Text = "Select Address";

                this.SelectIO.Click += new System.EventHandler(this.SelectIO_Click);

                //

                // label1

                //

                this.label1.Location = new System.Drawing.Point(46, 0);

                this.label1.Name = "label1";

                this.label1.Size = new System.Drawing.Size(220, 40);

                this.label1.TabIndex = 5;

                this.label1.Text = "Enter/select Instrument Address (e.g., GPIB0::3), click on \"Select Address\", and" +

                    " then click on \"Make Measurements\".";

                //

                // VisaExample

                //

                this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);

                this.ClientSize = new System.Drawing.Size(312, 325);

                this.Controls.AddRange(new System.Windows.Forms.Control[] {

                                                                              this.label1,

                                                                              this.SelectIO,

                                                                              this.ioType,

                                                                              this.EndProg,

                                                                              this.listBox1,

                                                                              this.GetReadings});

                this.Name = "VisaExample";

                this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

                this.Text = "VisaExample";

                this.ResumeLayout(false);



            }
			#endregion
			/// <summary>

			/// The main entry point for the application.
			/// </summary>
			[STAThread]
			static void Main()
			{
				// All VISA I/O runs on this UI thread inside the button handlers, so the window
				// cannot repaint while a measurement waits, which is why RunProgram calls
				// listBox1.Refresh before measuring.
				Application.Run(new VisaExample());
			}
		//Program fucntions
		public void RunProgram()
		{
			try
			{

                // Opens the session on demand, so Make Measurements works without a prior Select
                // Address; a failed open has already shown its own message.
                if (!Globls.connected)
                    if (!(this.OpenPort()))
                        return;

                // *CLS empties the event status register, so the *ESR? polling in
                // WaitForMeasurement starts from 0 and only the later *OPC completion can end it.
                SendCmd("*RST");  // Rest Counter

                SendCmd("*CLS");  // Clear Status Registers

                SendCmd("*SRE 0");  // Disable Service Request

                SendCmd("*ESE 0");  // Disable Status Enable Reg

                SendCmd("STATus:PRESet");  // Preset Status GROUP


                listBox1.Items.Add("");

                listBox1.Items.Add("Making measurements; please wait!");

                // Forces the list to paint now, because the UI thread stays blocked through the
                // measurements that follow.
                listBox1.Refresh();

                // RiseTimePercent clears the list box, so it must run first or later results would
                // be wiped; each Check_Error call exits the program if the instrument queued an
                // error.
                RiseTimePercent();
                Check_Error("RiseTimePercent");

                FallTimePercent();
                Check_Error("FallTimePercent");


                listBox1.Items.Add("");

                RiseTimeLevel();
                Check_Error("RiseTimeLevel");

                FallTimeLevel();
                Check_Error("FallTimeLevel");


                listBox1.Items.Add("");

                listBox1.Items.Add("DONE!");
                EndProg.Focus();
			}
			catch(Exception Excpt)
			{
				System.Windows.Forms.MessageBox.Show(Excpt.Message + "\n" + "in function: RunProgram","VISAExample");
				End_Prog();
				return;
			}
		}

		public void RiseTimePercent()
		{
            string RetData;

			try
			{

                SendCmd("INPut1:COUPling DC");			// Select Input 1 DC Coupling

                SendCmd("INPut2:COUPling DC");			// Select Input 2 DC Coupling

                // Selects rise time as the active function before its trigger levels are set.
                SendCmd("SENSe:FUNCtion:ON ':XNONe:RISE:TIME 1'");	// Rise Time Limit Test


                // With auto level on, the two event levels are given as RELative percentages, here
                // 5 and 85.
                SendCmd("SENSe:EVENt1:LEVel:ABSolute:AUTO ON");

                SendCmd("SENSe:EVENt2:LEVel:ABSolute:AUTO ON");		// Level in Percent

                SendCmd("SENSe:EVENt1:Level:RELative 5");

                SendCmd("SENSe:EVENt2:Level:RELative 85");		//Percent Test Levels



                // *OPC? replies only after every setup command above has finished; the reply is
                // read and later overwritten, and serves only to hold off INITiate until the
                // counter is configured.
                SendCmd("*OPC?");
                RetData = GetData();


                SendCmd("INITiate");					// Initiate Measurement

                // *OPC makes the counter set the operation-complete bit of its event status
                // register when the started measurement ends, which WaitForMeasurement polls for.
                SendCmd("*OPC");

                WaitForMeasurement(60);					// Wait 60 Seconds or Measure Done


                // The FETCh? reading is shown as returned text, unconverted, with the unit
                // appended.
                SendCmd("FETCh?");
                RetData = GetData();



                // Clearing here removes the start-up and please-wait lines, so this block of
                // results comes first.
                listBox1.Items.Clear();
				
                listBox1.Items.Add("Percent times.");

                listBox1.Items.Add("Rise Time: " + RetData + " Sec.");

			}
			catch(Exception Excpt)
			{
				System.Windows.Forms.MessageBox.Show(Excpt.Message + "\n" + "in function: RiseTimePercent","VISAExample");
				End_Prog();
				return;
			}
		}

		public void FallTimePercent()
		{

            string RetData;

			try
			{

                SendCmd("INPut1:COUPling DC");			// Select Input 1 DC Coupling

                SendCmd("INPut2:COUPling DC");			// Select Input 2 DC Coupling

                // Same sequence as RiseTimePercent with fall time selected and the event levels
                // reversed to 85 then 5 percent; it appends to the list without clearing it.
                SendCmd("SENSe:FUNCtion:ON ':XNONe:FALL:TIME 1'");	// Fall Time Limit Test


                SendCmd("SENSe:EVENt1:LEVel:ABSolute:AUTO ON");
			
                SendCmd("SENSe:EVENt2:LEVel:ABSolute:AUTO ON");		// Level in Percent

                SendCmd("SENSe:EVENt1:Level:RELative 85");

                SendCmd("SENSe:EVENt2:Level:RELative 5");		//Percent Test Levels



                SendCmd("*OPC?");
                RetData = GetData();



                SendCmd("INITiate");					// Initiate Measurement

                SendCmd("*OPC");

                WaitForMeasurement(60);					// Wait 60 Seconds or Measure Done



                SendCmd("FETCh?");
                RetData = GetData();
				


                listBox1.Items.Add("Fall Time: " + RetData + " Sec.");

			}
			catch(Exception Excpt)
			{
				System.Windows.Forms.MessageBox.Show(Excpt.Message + "\n" + "in function: Readings","VISAExample");
				End_Prog();
				return;
			}

		}

		public void RiseTimeLevel()
		{

            string RetData;

			try
			{

                SendCmd("INPut1:COUPling DC");			// Select Input 1 DC Coupling

                SendCmd("INPut2:COUPling DC");			// Select Input 2 DC Coupling

                SendCmd("SENSe:FUNCtion:ON ':XNONe:RISE:TIME 1'");	// Rise Time Limit Test


				

                // Turning auto level off makes the counter use the fixed ABSolute levels below;
                // 0.5 and 4.5 sit inside the 5 V peak signal the start-up text asks for.
                SendCmd("SENSe:EVENt1:LEVel:ABSolute:AUTO OFF");

                SendCmd("SENSe:EVENt2:LEVel:ABSolute:AUTO OFF");	//Level in Absolute Terms

                SendCmd("SENSe:EVENt1:LEVel:ABSolute .5");

                SendCmd("SENSe:EVENt2:LEVel:ABSolute 4.5");		//Absolute Levels



                SendCmd("*OPC?");
                RetData = GetData();


                SendCmd("INITiate");					// Initiate Measurement

                SendCmd("*OPC");

                WaitForMeasurement(60);					// wait 60 second or Measure Done


                SendCmd("FETCh?");
                RetData = GetData();


                // No clear here, so these readings follow the percent results.
                listBox1.Items.Add("Level times.");

                listBox1.Items.Add("Rise Time: " + RetData + " Sec.");

                
			}
			catch(Exception Excpt)
			{
				System.Windows.Forms.MessageBox.Show(Excpt.Message + "\n" + "in function: RiseTimeLevel","VISAExample");
				End_Prog();
				return;
			}

		}

		public void FallTimeLevel()
		{
            string RetData;

			try
			{

                SendCmd("INPut1:COUPling DC");			// Select Input 1 DC Coupling

                SendCmd("INPut2:COUPling DC");			// Select Input 2 DC Coupling

                SendCmd("SENSe:FUNCtion:ON ':XNONe:FALL:TIME 1'");	// Fall Time Limit Test





                SendCmd("SENSe:EVENt1:LEVel:ABSolute:AUTO OFF");

                SendCmd("SENSe:EVENt2:LEVel:ABSolute:AUTO OFF");	// Level in Absolute Terms

                // Reversed from RiseTimeLevel: 4.5 for event 1 and 0.5 for event 2.
                SendCmd("SENSe:EVENt1:LEVel:ABSolute 4.5");

                SendCmd("SENSe:EVENt2:LEVel:ABSolute .5");		// Absolute Levels



                SendCmd("*OPC?");
                RetData = GetData();


                SendCmd("INITiate");					// Initiate Measurement

                SendCmd("*OPC");

                WaitForMeasurement(60);					// Wait 60 second or Measure Done


                SendCmd("FETCh?");
                RetData = GetData();



                listBox1.Items.Add("Fall Time: " + RetData + " Sec.");
				
			}
			catch(Exception Excpt)
			{
				System.Windows.Forms.MessageBox.Show(Excpt.Message + "\n" + "in function: FallTimeLevel","VISAExample");
				End_Prog();
				return;
			}

		}


		public bool OpenPort()
		{
            string RetData;
            string uItype;
		
			try
			{

                // The address is checked only for length: anything under 5 characters, such as
                // "GPIB", is refused and any open session is closed, while "GPIB0::3" with 8
                // characters passes.
                uItype = ioType.Text.ToUpper();
                if (uItype.Length < 5)
                {
                    System.Windows.Forms.MessageBox.Show("Incorrect address; check address", "VISAExample");
                    ioType.Text = "GPIB0::3";
                    ioType.Refresh();
                    if (Globls.connected == true)
                    {
                        Globls.errorStatus = visa32.viClose(Globls.vi);
                        Globls.errorStatus = visa32.viClose(Globls.videfaultRM);
                    }
                    Globls.connected = false;
                    return false;
                }

				// A repeat Select Address closes the previous instrument session and resource
				// manager before opening new ones.
				if (Globls.connected == true)
				{
				//If it was connected the first time, close it.
                      Globls.errorStatus = visa32.viClose(Globls.vi);

                      Globls.errorStatus = visa32.viClose(Globls.videfaultRM);
				}


				//Initialize VISA

				Globls.errorStatus = visa32.viOpenDefaultRM(out Globls.videfaultRM);

                // The address becomes a VISA resource string, so "gpib0::3" opens
                // "GPIB0::3::INSTR"; errorStatus now holds viOpen's result, which the next check
                // tests.
                Globls.errorStatus = visa32.viOpen(Globls.videfaultRM, ioType.Text.ToUpper() + "::INSTR", 0, 0, out Globls.vi);

            if(Globls.errorStatus < 0)
           {
                 // The instrument session was not created, so only the resource manager is closed.
                 Globls.errorStatus = visa32.viClose(Globls.videfaultRM);
                 System.Windows.Forms.MessageBox.Show("Unable to Open port; check address","VISAExample");
                 ioType.Text = "GPIB0::3";
                 ioType.Refresh();
                 Globls.connected = false;
                 return false;
           }

            
            // Sets a 2000 ms I/O timeout, so a read that gets no reply within 2 seconds returns a
            // negative status to GetData, which then ends the program.
            Globls.errorStatus = visa32.viSetAttribute(Globls.vi, visa32.VI_ATTR_TMO_VALUE, 2000);

            // get ID
            SendCmd("*IDN?");
            RetData = GetData();

            // Accepts the instrument only if one of three model strings is found in the *IDN?
            // reply at an index above 0; otherwise both sessions are closed and connected stays
            // false.
            if (RetData.IndexOf("53131A") > 0 || RetData.IndexOf("53132A") > 0 || RetData.IndexOf("53181A") > 0)
            {
                listBox1.Items.Clear();
                listBox1.Items.Add("Instrument ID is:");
                listBox1.Items.Add(RetData);
            }
            else
            {
                Globls.errorStatus = visa32.viClose(Globls.vi);
                Globls.errorStatus = visa32.viClose(Globls.videfaultRM);
                System.Windows.Forms.MessageBox.Show("Incorrect instrument addressed; use the correct address.", "VISAExample");
                ioType.Text = "GPIB0::3";
                ioType.Refresh();
                Globls.connected = false;
                return false;
            }


            // Set only after the identity check, so End_Prog closes sessions only for a verified
            // instrument.
            Globls.connected = true;
            return true;
            }
			catch(Exception Excpt)
			{
				System.Windows.Forms.MessageBox.Show(Excpt.Message + "\n" + "in function: OpenPort","VISAExample");
				End_Prog();
                return false;
            }
		}
		
		public void SendCmd(string SCPICmd)
		{
			try
			{
                // Each command is terminated with a newline; a negative status shows a message and
                // End_Prog ends the process, so callers never continue after a failed write.
                Globls.errorStatus = visa32.viPrintf(Globls.vi, SCPICmd + "\n");
                if (Globls.errorStatus < 0)
                {
                    System.Windows.Forms.MessageBox.Show("I/O Error!", "VISAExample");
                    End_Prog();
                    return;
                }

            }
			catch(Exception Excpt)
			{
				System.Windows.Forms.MessageBox.Show(Excpt.Message + "\n" + "in function: SendCmd","VISAExample");
				End_Prog();
				return;
			}
		}

		public string GetData()
		{
            System.Text.StringBuilder strData = new System.Text.StringBuilder(2048);
                
			try
			{
                // %2048t reads up to the message terminator into a 2048-character buffer; the last
                // character, the terminator, is removed below, so a reply of 1 followed by a
                // newline returns "1".
                Globls.errorStatus = visa32.viScanf(Globls.vi, "%2048t", strData);
                if (Globls.errorStatus < 0)
                {
                    System.Windows.Forms.MessageBox.Show("I/O Error!", "VISAExample");
                    End_Prog();
                    return (null);
                }

                // An empty reply makes Remove throw, and the catch then shows a message and ends
                // the program.
                return (strData.ToString().Remove(strData.ToString().Length - 1, 1));
            }
			catch(Exception Excpt)
			{
				System.Windows.Forms.MessageBox.Show(Excpt.Message + "\n" + "in function: GetData","VISAExample");
				End_Prog();
				return (null);
			}
		}

		public void WaitForMeasurement(int Delay)
		{


			try
			{
                long StrTimeCnt, StopTimeCnt;
                short MeasRdy = 0;


			    // TickCount is in milliseconds, so Delay 60 gives a deadline 60000 ms after the
			    // start.
			    StrTimeCnt = System.Environment.TickCount;

			    StopTimeCnt = StrTimeCnt + (Delay * 1000);

                // Polls *ESR? without pause until it returns nonzero, which the completion bit set
                // by each measurement's *OPC causes; reading *ESR? also clears the register, so
                // the next wait starts from 0.
                while (MeasRdy == 0)
                {

                    SendCmd("*ESR?");
                    Globls.errorStatus = visa32.viScanf(Globls.vi, "%d", out MeasRdy);

                    StrTimeCnt = System.Environment.TickCount;

                    // On timeout the device is cleared and its status reset before End_Prog exits
                    // the process, so the loop does not resume.
                    if (StrTimeCnt > StopTimeCnt)
                    {
                        MessageBox.Show("Measurement Timed Out");
                        visa32.viClear(Globls.vi);
                        SendCmd("*CLS");
                        End_Prog();
                    }
                }
            }
			catch(Exception Excpt)
			{
				MessageBox.Show(Excpt.Message + "\n" + "in function: WaitForMeasurement","VISAExample");
				End_Prog();
				return;
			}
		
		}

		public void Check_Error(string msg)
		{
            int   errnum;
            string retVal;
            string fullmsg;
            bool first_error = false;

			// The instrument may have multiple errors.  The following loop will read

			// all errors returned from the instrument and process accordingly.

			try
			{
                // Each reply is "number,text": the part before the first comma is converted to
                // errnum and the rest kept, so -100,"text" gives errnum -100 and retVal "text"
                // with its quotes; a reply without a comma makes Substring throw and the catch
                // ends the program.
                SendCmd("SYSTem:ERRor?");                                // Get Error From Instrument
                retVal = GetData();

                // Read the err num and err string from the instr retVal

                errnum = Convert.ToInt16(retVal.Substring(0, retVal.IndexOf(",")));

                retVal = retVal.Substring(retVal.IndexOf(",") + 1, retVal.Length - retVal.IndexOf(",") - 1);

               // Each pass shows one error and reads the next, draining the queue until an entry
               // numbered 0; first_error records that at least one error was shown.
               while (errnum != 0)
                {

                   fullmsg = "Error in: \"" + msg + "\" function\n";

                   fullmsg = fullmsg + "Error Number: " + errnum.ToString() + "," + retVal;

                   MessageBox.Show(fullmsg, "VISAExample");

                   // Query the instrument again to remove the error message from instrument queue

                   SendCmd("SYSTem:ERRor?");

                    retVal = GetData();
                    errnum = Convert.ToInt16(retVal.Substring(0, retVal.IndexOf(",")));

                    retVal = retVal.Substring(retVal.IndexOf(",") + 1, retVal.Length - retVal.IndexOf(",") - 1);
                   
                   first_error = true;


                };


                // Exit program

                if (first_error == true)
                {
                    // Any reported error ends the run: status is cleared, both sessions closed and
                    // the process exits with code 0.
                    SendCmd("*CLS");

                    Globls.errorStatus = visa32.viClose(Globls.vi);

                    Globls.errorStatus = visa32.viClose(Globls.videfaultRM);

                    System.Environment.Exit(0); // return to OS, zero is normal
                }
            }
			catch(Exception Excpt)
			{
				MessageBox.Show(Excpt.Message + "\n" + "in function: Check_Error","VISAExample");
				End_Prog();
				return;
			}
		
		}
		public void End_Prog()
		{
			// Sessions are closed only when OpenPort has set connected; Environment.Exit then ends
			// the process, so no caller code after End_Prog runs.
			if (Globls.connected == true)
			{
                Globls.errorStatus = visa32.viClose(Globls.vi);

                Globls.errorStatus = visa32.viClose(Globls.videfaultRM);
			}
			Environment.Exit(0);
			
		}

		private void GetReadings_Click(object sender, System.EventArgs e)
		{
			// Clears the list before RunProgram appends its progress lines.
			listBox1.Items.Clear();
			// get the measurements
			RunProgram();

		}

		private void SelectIO_Click(object sender, System.EventArgs e)
		{
			// get the IO and open the port
			OpenPort();

		}

		private void EndProg_Click(object sender, System.EventArgs e)
		{
			End_Prog();
		}

    }
}
