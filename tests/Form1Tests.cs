using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Xunit;

namespace EzFlash.Tests
{
	// Drives the real Form1 as a user would, against the bootloader stand-in (stubs/bootloader.py).
	public class Form1Tests
	{
		private static int portNumber = 90;

		// Row 0 code, a record crossing into row 0x20 with one byte left, data inside the bootloader
		// (hex 0x1EC0), config words at hex 0x1000E, EEPROM bytes at hex 0x1E000.
		private static readonly string[] Firmware =
		{
			":020000040000FA",
			":08000000803100280102030415",
			":05003C000A0B0C0D0E83",
			":021EC000AABBBB",
			":020000040001F9",
			":04000E00E43FFF1FAD",
			":04E0000011002200E9",
			":00000001FF",
		};

		private static Process StartBootloader(out string port, [CallerFilePath] string here = "")
		{
			port = "/dev/ttyUSB" + portNumber++;
			string script = Path.Combine(Path.GetDirectoryName(here), "..", "stubs", "bootloader.py");
			Process bootloader = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + port)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			});
			Assert.Equal("ready", bootloader.StandardOutput.ReadLine());
			return bootloader;
		}

		private static void Signal(Process bootloader, string signal)
		{
			Process.Start("kill", "-" + signal + " " + bootloader.Id).WaitForExit();
		}

		// Ends the stand-in and returns the rows it printed.
		private static string[] Stop(Process bootloader)
		{
			Signal(bootloader, "TERM");
			string rows = bootloader.StandardOutput.ReadToEnd();
			bootloader.WaitForExit();
			return rows.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
		}

		private static T Field<T>(Form1 form, string name)
		{
			// Reads a private instance field by name, so renaming a control in Form1 makes this
			// fail with a null reference.
			return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		// Fills in the window, clicks Upload and returns the info box.
		private static string Upload(Form1 form, string port, string[] hex, bool resetConfig = true)
		{
			string file = Path.GetTempFileName();
			File.WriteAllLines(file, hex);
			// The form is shown first because PerformClick does nothing on a button that cannot be
			// selected.
			form.Show();
			Field<TextBox>(form, "InputFileBox").Text = file;
			Field<ComboBox>(form, "cportBox").SelectedItem = port;
			Field<CheckBox>(form, "resetCheckBox").Checked = resetConfig;
			Field<Button>(form, "UploadButton").PerformClick();
			// The file is deleted as soon as the click returns, so the upload has to finish
			// reading it inside the click.
			File.Delete(file);
			return Field<TextBox>(form, "InfoBox").Text;
		}

		[Fact]
		public void StartListsTheBootloaderPort()
		{
			Process bootloader = StartBootloader(out string port);
			using (Form1 form = new Form1())
			{
				Assert.Contains(port, Field<ComboBox>(form, "cportBox").Items.Cast<string>());
			}
			Stop(bootloader);
		}

		[Fact]
		public void UploadWritesRowsWithTheBootVectorAndMovesTheAppVector()
		{
			Process bootloader = StartBootloader(out string port);
			string info;
			using (Form1 form = new Form1())
			{
				info = Upload(form, port, Firmware);
			}
			string[] rows = Stop(bootloader);
			Assert.EndsWith("Upload done\r\n", info);
			Assert.StartsWith("000000: 8F 31 60 2F 00 00 00 00 FF", rows[0]);
			Assert.EndsWith("0A 0B 0C 0D", rows[0]);
			Assert.StartsWith("000020: 0E FF", rows[1]);
			Assert.Contains("008000: " + string.Concat(Enumerable.Repeat("FF ", 14)) + "E4 3F FF 1F", rows);
			Assert.Contains("00F000: 11", rows);
			Assert.Contains("00F001: 22", rows);
			// The 0x1EC0 record would land at 000F60, inside the bootloader, so no row there means
			// it was skipped.
			Assert.DoesNotContain(rows, row => row.StartsWith("000F60"));
			// The last row written is 000F40, and it ends with the first four bytes the file gave
			// row 0.
			Assert.StartsWith("000F40: FF", rows.Last());
			Assert.EndsWith("FF 80 31 00 28 01 02 03 04", rows.Last());
		}

		[Fact]
		public void UploadWithoutResetConfigSendsNoEeprom()
		{
			Process bootloader = StartBootloader(out string port);
			using (Form1 form = new Form1())
			{
				Assert.EndsWith("Upload done\r\n", Upload(form, port, Firmware, false));
			}
			string[] rows = Stop(bootloader);
			// EEPROM rows would sit at 00F0xx, which is half of 0x1E000, and none may appear with
			// the box unchecked.
			Assert.DoesNotContain(rows, row => row.StartsWith("00F0"));
			Assert.Contains("008000: " + string.Concat(Enumerable.Repeat("FF ", 14)) + "E4 3F FF 1F", rows);
			Assert.StartsWith("000F40:", rows.Last());
		}

		[Fact]
		public void UploadWritesTheVectorRowOfAFileWithoutRowZero()
		{
			// This file holds only the 0x1E80 record and the end record. Uploading it before and
			// after a full image must write that row exactly as given both times.
			string[] hex = { ":021E8000AABBFB", Firmware[7] };
			Process bootloader = StartBootloader(out string port);
			using (Form1 form = new Form1())
			{
				Assert.EndsWith("Upload done\r\n", Upload(form, port, hex));
				Upload(form, port, Firmware);
				Assert.EndsWith("Upload done\r\n", Upload(form, port, hex));
			}
			string[] rows = Stop(bootloader);
			Assert.Equal("000F40: AA BB", rows.First());
			Assert.Equal("000F40: AA BB", rows.Last());
		}

		[Fact]
		public void UploadStopsAtABadLineAndSendsNothing()
		{
			Process bootloader = StartBootloader(out string port);
			using (Form1 form = new Form1())
			{
				string info = Upload(form, port, new[] { Firmware[1], Firmware[2].Substring(1), Firmware[7] });
				Assert.Equal("line 2: error 11\r\n", info);
			}
			Assert.Empty(Stop(bootloader));
		}

		[Fact]
		public void UploadReportsABootloaderThatDoesNotAnswerAndAPortThatIsGone()
		{
			Process bootloader = StartBootloader(out string port);
			using (Form1 form = new Form1())
			{
				Signal(bootloader, "STOP");
				Assert.Contains("000000 not written", Upload(form, port, Firmware));
				Signal(bootloader, "CONT");
				Stop(bootloader);
				Assert.Contains("Cannot open " + port, Upload(form, port, Firmware));
			}
		}
	}
}
