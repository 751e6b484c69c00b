/*
 * Uploads an Intel HEX file to a device bootloader over a serial port from a small Windows Forms
 * window. UploadButton_Click reads the file, parses each record with RecordParsing, and feeds data
 * bytes through FormatFrame into one shared 70-byte outframe that builds up one flash row at a
 * time. UploadFrame sends each finished row and waits for a 'K' reply. AlterVector puts bootvector
 * into row 0 and writes the saved start vector into row 3904, so appvector and flashrow carry
 * state from one call to the next. Row 0 must be sent before row 3904 for the saved vector to be
 * placed there; otherwise the end of the upload writes it.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.IO.Ports;
using System.Drawing;
namespace EzFlash
{
	public partial class Form1 : Form
	{
        #region PrivateVariables	
        private SynchronizationContext syncContext;
		private OpenFileDialog openFileDialog;
		private Button BrowseButton;
		private TextBox InfoBox;
		private IContainer components;
		private Button UploadButton;
		private TextBox InputFileBox;
		private SerialPort serialPort;
		private ComboBox cportBox;
		private CheckBox detailCheckBox;
		private ProgressBar progressBar;
		private CheckBox resetCheckBox;
        private Button GetButton;
        #endregion	//  Private Variables

		#region  Private Variables Definition
		// Boot Vector
		private static byte[] bootvector = new byte[]
		{
			143,       
            49,
			96,
			47,
			0,
			0,
			0,
			0
		};
		// appvector store application start vector. 
		private byte[] appvector;
		// Error No.
		private int errno;
		// Flash first word address of last flashed Row. 
		private int flashrow;
		#endregion  Private Variables Definition

		#region  InitializeComponent
		/// <summary>
		/// If InitializeComponent or InitPort throws, ok stays false and the finally block disposes
		/// the form before the exception propagates.
		/// </summary>
		public Form1() 
		{
			bool ok = false;
			try
			{
				InitializeComponent();
				InitPort();
				ok = true;
			}
			finally
			{
				if (!ok)
				{
					base.Dispose(true);
				}
			}
		}
		private void DisposeComponents()
		{
			if (components != null)
			{
				components.Dispose();
			}
		}
		private void InitializeComponent()
		{
			this.components = new Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
			this.openFileDialog = new OpenFileDialog();
			this.BrowseButton = new Button();
			this.InfoBox = new TextBox();
			this.UploadButton = new Button();
			this.InputFileBox = new TextBox();
			this.serialPort = new SerialPort(this.components);
			this.cportBox = new ComboBox();
			this.detailCheckBox = new CheckBox();
			this.progressBar = new ProgressBar();
			this.resetCheckBox = new CheckBox();
			base.SuspendLayout();
			this.openFileDialog.DefaultExt = "hex";
			this.openFileDialog.FileName = "*.hex";
			this.openFileDialog.Filter = "hex files (*.hex)|*.hex";
			this.BrowseButton.Location = new Point(291, 114);
			this.BrowseButton.Name = "BrowseButton";
			this.BrowseButton.Size = new Size(92, 21);
			this.BrowseButton.TabIndex = 2;
			this.BrowseButton.Text = "Browse";
			this.BrowseButton.UseVisualStyleBackColor = true;
			this.BrowseButton.Click += new EventHandler(this.BrowseButton_Click);
			this.InfoBox.Location = new Point(12, 12);
			this.InfoBox.MaxLength = 0;
			this.InfoBox.Multiline = true;
			this.InfoBox.Name = "InfoBox";
			this.InfoBox.ReadOnly = true;
			this.InfoBox.ScrollBars = ScrollBars.Vertical;
			this.InfoBox.Size = new Size(371, 98);
			this.InfoBox.TabIndex = 0;
			this.InfoBox.TabStop = false;
			this.UploadButton.Location = new Point(291, 141);
			this.UploadButton.Name = "UploadButton";
			this.UploadButton.Size = new Size(92, 21);
			this.UploadButton.TabIndex = 4;
			this.UploadButton.Text = "Upload";
			this.UploadButton.UseVisualStyleBackColor = true;
			this.UploadButton.Click += new EventHandler(this.UploadButton_Click);
			this.InputFileBox.Location = new Point(12, 116);
			this.InputFileBox.Name = "InputFileBox";
			this.InputFileBox.Size = new Size(273, 20);
			this.InputFileBox.TabIndex = 1;
			this.serialPort.ReadTimeout = 500;
			this.serialPort.WriteTimeout = 500;
			this.cportBox.AutoCompleteMode = AutoCompleteMode.Append;
			this.cportBox.AutoCompleteSource = AutoCompleteSource.ListItems;
			this.cportBox.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cportBox.FormattingEnabled = true;
			this.cportBox.Location = new Point(12, 142);
			this.cportBox.Name = "cportBox";
			this.cportBox.Size = new Size(66, 21);
			this.cportBox.TabIndex = 3;
			this.detailCheckBox.AutoSize = true;
			this.detailCheckBox.Location = new Point(184, 144);
			this.detailCheckBox.Name = "detailCheckBox";
			this.detailCheckBox.Size = new Size(79, 17);
			this.detailCheckBox.TabIndex = 5;
			this.detailCheckBox.Text = "show detail";
			this.detailCheckBox.UseVisualStyleBackColor = true;
			this.progressBar.Location = new Point(291, 168);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new Size(92, 10);
			this.progressBar.TabIndex = 6;
			this.resetCheckBox.AutoSize = true;
			this.resetCheckBox.Checked = true;
			this.resetCheckBox.CheckState = CheckState.Checked;
			this.resetCheckBox.Location = new Point(97, 144);
			this.resetCheckBox.Name = "resetCheckBox";
			this.resetCheckBox.Size = new Size(81, 17);
			this.resetCheckBox.TabIndex = 7;
			this.resetCheckBox.Text = "reset config";
			this.resetCheckBox.UseVisualStyleBackColor = true;
			base.AutoScaleDimensions = new SizeF(6f, 13f);
			base.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(395, 185);
			base.Controls.Add(this.resetCheckBox);
			base.Controls.Add(this.progressBar);
			base.Controls.Add(this.detailCheckBox);
			base.Controls.Add(this.cportBox);
			base.Controls.Add(this.InputFileBox);
			base.Controls.Add(this.UploadButton);
			base.Controls.Add(this.InfoBox);
			base.Controls.Add(this.BrowseButton);
			base.Icon = (Icon)resources.GetObject("$this.Icon");
			this.Location = new Point(12, 149);
			base.MaximizeBox = false;
			base.Name = "Form1";
			this.Text = "EzFlash 1.2";
			base.ResumeLayout(false);
			base.PerformLayout();
		}
        #endregion   InitializeComponent
		private void InitPort()
		{
			string[] ports = SerialPort.GetPortNames();
            foreach ( string port in ports ) this.cportBox.Items.Add( port);
			// Selecting the first port makes cportBox.Text non-empty whenever any port exists;
			// with no ports, the upload refuses to start.
			if (this.cportBox.Items.Count > 0)
			{
				this.cportBox.SelectedIndex = 0;
			}
		}
		private void BrowseButton_Click(object sender, EventArgs e)
		{
			if (this.openFileDialog.ShowDialog() == DialogResult.OK)
			{
				this.InputFileBox.Text = this.openFileDialog.FileName;
			}
		}
		private unsafe void UploadButton_Click(object sender, EventArgs e)
		{
			string[] lines;
			byte[] inframe = new byte[256];
			byte[] outframe = new byte[70];
			ushort addrhi = 0;
			ushort addrlo;
			byte type;
			byte count;
			if (this.InputFileBox.Text.Length == 0 || this.cportBox.Text.Length == 0)
			{
				this.Info("Choose a hex file and a port first\r\n");
				return;
			}
			try
			{
				lines = File.ReadAllLines(this.InputFileBox.Text);
			}
			catch (Exception ex)
			{
				this.Info("Cannot read " + this.InputFileBox.Text + ": " + ex.Message + "\r\n");
				return;
			}
			try
			{
				this.serialPort.PortName = this.cportBox.Text;
				this.serialPort.Open();
			}
			catch (Exception ex)
			{
				this.Info("Cannot open " + this.cportBox.Text + ": " + ex.Message + "\r\n");
				return;
			}
			this.progressBar.Maximum = lines.Length;
			try
			{
				for (int n = 0; n < lines.Length; n++)
				{
					this.progressBar.Value = n + 1;
					if (this.RecordParsing(lines[n], &type, &addrlo, &count, inframe) == 0)
					{
						this.Info(string.Format("line {0}: error {1}\r\n", n + 1, this.errno));
						return;
					}
					if (type == 1)
					{
						break;
					}
					if (type == 4)
					{
						// A type 4 record's two data bytes, read big-endian, become the upper 16
						// bits of every later address.
						addrhi = (ushort)(inframe[0] << 8 | inframe[1]);
					}
					// Only type 0 records carry bytes to flash; other types set left to 0 and skip
					// the loop.
					int left = (type == 0) ? count : 0;
					while (left != 0)
					{
						int rest = this.FormatFrame(addrhi, addrlo, left, inframe, outframe);
						// FormatFrame returning the count unchanged while a frame is pending means
						// the row is full or the address has left it, so the row is sent and the
						// next pass starts a fresh one. Example: 32 bytes at 0x0030 fill row
						// offsets 48..63 and return 16; addrlo moves to 0x0040, a new row, so 16
						// comes back unchanged.
						if (rest == left && outframe[0] != 0)
						{
							if (!this.UploadFrame(outframe))
							{
								return;
							}
							outframe[0] = 0;
						}
						else
						{
							addrlo = (ushort)(addrlo + left - rest);
							left = rest;
						}
					}
				}
				// Sends the last, partly filled row after the EOF record or the final line.
				if (outframe[0] != 0 && !this.UploadFrame(outframe))
				{
					return;
				}
				// A non-empty appvector means row 3904 was never sent with it. This builds a blank
				// frame for word address 15<<8|64 = 3904 with count 0, so AlterVector fills its
				// last 8 bytes.
				if (this.appvector != null && this.appvector.Length != 0)
				{
					for (int i = 0; i < outframe.Length; i++)
					{
						outframe[i] = 255;
					}
					outframe[0] = 4;
					outframe[1] = 0;
					outframe[2] = 15;
					outframe[3] = 64;
					outframe[4] = 0;
					if (!this.UploadFrame(outframe))
					{
						return;
					}
				}
				this.Info("\r\nUpload done\r\n");
			}
			finally
			{
				this.serialPort.Close();
			}
		}
		/// <summary>
		/// AlterVector returning 0 marks a row to skip, which counts as success. Otherwise one
		/// reply byte is read within the 500 ms ReadTimeout; a timeout leaves answer at -1, so
		/// anything other than 'K' stops the upload.
		/// </summary>
		private bool UploadFrame(byte[] outframe)
		{
			int answer = -1;
			if (this.AlterVector(outframe) == 0)
			{
				return true;
			}
			try
			{
				this.SendFrame(outframe);
				answer = this.serialPort.ReadByte();
			}
			catch (TimeoutException)
			{
			}
			if (answer != 'K')
			{
				this.Info(string.Format("\r\nrow {0:X2}{1:X2}{2:X2} not written, no K from the bootloader\r\n", outframe[1], outframe[2], outframe[3]));
				return false;
			}
			this.NoDebugInfo(".");
			return true;
		}
		/// <summary>
		/// Returns 0 to skip a frame and nonzero to send it. At word address 0, the first 8 data
		/// bytes (outframe 5..12) are saved to appvector and replaced by bootvector. At 3904, a
		/// frame of at most 56 bytes gets the saved vector in bytes 56..63, is widened to a full
		/// 64-byte row, and appvector is emptied so the vector is placed only once. Frames above 56
		/// bytes there, and rows 3905..4095, are not sent.
		/// </summary>
		private int AlterVector(byte[] outframe)
		{
			int addr = outframe[1] << 16 | outframe[2] << 8 | outframe[3];
			int result;
			if (addr == 0)
			{
				this.appvector = new byte[8];
				Array.Copy(outframe, 5, this.appvector, 0, 8);
				Array.Copy(Form1.bootvector, 0, outframe, 5, 8);
				result = 2;
			}
			else
			{
				if (addr == 3904)
				{
					if (outframe[4] > 56) result=0; 
					else if (this.appvector == null || this.appvector.Length == 0) result = 1;
                    else 
                    {
					    Array.Copy(this.appvector, 0, outframe, 61, 8);
					    Array.Resize<byte>(ref this.appvector, 0);
					    outframe[0] = 68;
					    outframe[4] = 64;
					    result = 3;
                    }
				}
				else
				{
					if (addr > 3904 && addr < 4096)
					{
						result = 0;
					}
					else
					{
						result = 1;
					}
				}
			}
			return result;
		}
		/// <summary>
		/// The checksum is the negated byte sum of frame[1..frame[0]], stored right after those
		/// bytes, so all bytes sent sum to 0 mod 256. Example: frame[0]=68 sums indices 1..68,
		/// stores the checksum at 69, becomes 69, and writes 69 bytes. The caller must reset
		/// frame[0].
		/// </summary>
		private void SendFrame(byte[] frame)
		{
			byte cks = 0;
			int len = frame[0];
			int i = 1;
			do
			{
				cks -= frame[i];
				i++;
				len--;
			}
			while (len != 0);
			frame[i] = cks;
            frame[0]++;
            this.DebugTxFrame(frame);
            this.serialPort.Write(frame, 1, frame[0]);
		}
		private void Info(string s)
		{
			this.InfoBox.AppendText(s);
		}
		private void DebugInfo(string s)
		{
	        if ( this.detailCheckBox.Checked )
		        this.InfoBox.AppendText(s);
		}
		private void NoDebugInfo(string s)
		{
			// The log shows either one dot per sent row or, with detail on, the full frame dumps
			// from DebugTxFrame.
			if (!this.detailCheckBox.Checked)
			{
				this.InfoBox.AppendText(s);
			}
		}
		private void DebugTxFrame(byte[] frame)
		{
			if (this.detailCheckBox.Checked)
			{
				this.InfoBox.AppendText(string.Format("[Txlen {0:D2} addr {1:X2}-{2:X2}-{3:X2} count {4:X2}]-", new object[]
				{
					frame[0],
					frame[1],
					frame[2],
					frame[3],
					frame[4]
				}));
                // This runs after SendFrame's increment, so frame[0]-4 covers the data bytes plus
                // the checksum, for example 65 for a full row.
                this.DebugFrame( frame, 5, frame[ 0 ] - 4 );
			}
		}
		private void DebugFrame(byte[] b, int offset, int count)
		{
			if (this.detailCheckBox.Checked)
			{
				do
				{
					byte c = b[offset];
					offset++;
					this.InfoBox.AppendText(string.Format("{0:X2} ", c));
					count--;
				}while ( count != 0);
				this.InfoBox.AppendText("\r\n");
			}
		}
		/// <summary>
		/// Fills the pointer targets and buff from one record and returns 1 on success. It returns
		/// 0 with errno 10 (under 11 chars), 11 (no ':'), 12 (length disagrees with count) or 13
		/// (bad checksum). Example: ':00000001FF' gives count 0 and type 1, and the sum
		/// 0+0+0+1+0xFF wraps to 0.
		/// </summary>
		private unsafe int RecordParsing(string s, byte* type, ushort* address, byte* count, byte[] buff)
		{
			int idx = 1;
			byte c = 0;
			byte cks = 0;
			char[] str = s.ToCharArray();
			int result;
			if (s.Length < 11)
			{
				this.errno = 10;
				result = 0;
			}
			else
			{
				if (str[0] != ':')
				{
					this.errno = 11;
					result = 0;
				}
				else
				{
					c = (byte)(this.hex2bin(str[idx]) << 4 | this.hex2bin(str[idx + 1]));
					idx += 2;
					cks += c;
					*count = c;
					if (*count != (s.Length - 11) / 2)
					{
						this.errno = 12;
						result = 0;
					}
					else
					{
						c = (byte)(this.hex2bin(str[idx]) << 4 | this.hex2bin(str[idx + 1]));
						idx += 2;
						cks += c;
						*address = c;
						c = (byte)(this.hex2bin(str[idx]) << 4 | this.hex2bin(str[idx + 1]));
						idx += 2;
						cks += c;
						*address = (ushort)(*address << 8 | c);
						c = (byte)(this.hex2bin(str[idx]) << 4 | this.hex2bin(str[idx + 1]));
						idx += 2;
						cks += c;
						*type = c;
						int i = 0;
						int cnt = *count;
						while (cnt > 0)
						{
							c = (byte)(this.hex2bin(str[idx]) << 4 | this.hex2bin(str[idx + 1]));
							idx += 2;
							cks += c;
							buff[i] = c;
							i++;
							cnt--;
						}
						c = (byte)(this.hex2bin(str[idx]) << 4 | this.hex2bin(str[idx + 1]));
						cks += c;
						if (cks != 0)
						{
							this.errno = 13;
							result = 0;
						}
						else
						{
							result = 1;
						}
					}
				}
			}
			return result;
		}
		private byte hex2bin(char c)
		{
			// '0'..'9' map to 0..9, and 'A'..'F' map to 10..15: 'A' is 65-48=17, minus 7 gives 10.
			byte n = (byte)(c - '0');
			if (n > 9)
			{
				n = (byte)(n - 7);
			}
			return n;
		}
		/// <summary>
		/// Bytes below 0x10000 (addrhi 0), or with addrlo under 57344, go to a flash row. Other
		/// bytes become one-byte data frames when 'reset config' is checked; otherwise returning 0
		/// drops them, which the caller treats as all consumed.
		/// </summary>
		private int FormatFrame(ushort addrhi, ushort addrlo, int count, byte[] inframe, byte[] outframe)
		{
			int result;
			if (addrhi == 0)
			{
				result = this.FormatCodeFrame(addrhi, addrlo, count, inframe, outframe);
			}
			else
			{
				if (addrlo < 57344)
				{
					result = this.FormatCodeFrame(addrhi, addrlo, count, inframe, outframe);
				}
				else
				{
					if (this.resetCheckBox.Checked)
					{
						result = this.FormatDataFrame(addrhi, addrlo, count, inframe, outframe);
					}
					else
					{
						result = 0;
					}
				}
			}
			return result;
		}
		/// <summary>
		/// flashrow is the word address addr/2 rounded down to 32 words, which is 64 bytes. addrlo
		/// &amp; 63 places the bytes inside that row, and untouched bytes stay 0xFF. Returns the
		/// number of bytes it could not place.
		/// </summary>
		private int FormatCodeFrame(ushort addrhi, ushort addrlo, int count, byte[] inframe, byte[] outframe)
		{
			int addr = addrhi << 16 | addrlo;
			if (outframe[0] != 0)
			{
				// Pads the byte count up to a multiple of 8 using the 0xFF filler. Example: 13
				// bytes gives i=5, so 3 are added to reach 16.
				if ((addr / 2 & -32) != this.flashrow)
				{
					int i = (outframe[0] - 4) % 8;
					if (i != 0)
					{
						i = 8 - i;
						outframe[0] = (byte)(outframe[0] + i);
						outframe[4] = (byte)(outframe[4] + i);
					}
					return count;
                }
			}
			else
			{
				int i;
				for (i = 0; i < outframe.Length; i++)
				{
					outframe[i] = 255;
				}
                this.flashrow = (addr / 2 & -32);
				outframe[1] = (byte)(this.flashrow >> 16);
				outframe[2] = (byte)(this.flashrow >> 8);
				outframe[3] = (byte)this.flashrow;
			}
			int offset = addrlo & 63;
			// Recomputed from addrlo, so a gap inside the row leaves 0xFF bytes in between. The
			// length is 4 header bytes plus offset, capped at 68 = 4 + 64.
			outframe[0] = (byte)(offset + 4);
			outframe[4] = (byte)offset;
			int j = outframe[0] + 1;
			offset = 0;
			while (outframe[0] < 68 && count != 0)
			{
				outframe[j] = inframe[offset];
				j++;
				offset++;
				outframe[0]++;
				outframe[4]++;
				count--;
			}
			if ((count * offset) != 0)
			{
				Array.Copy(inframe, offset, inframe, 0, count);	// Keep the unsent inframe bytes	
			}
			return count;
		}
		/// <summary>
		/// A fresh frame carries inframe[0] alone at word address addr/2, consumes two input bytes
		/// and shifts the rest down. With a frame already pending, it returns count unchanged so
		/// the caller sends that frame first.
		/// </summary>
		private int FormatDataFrame(ushort addrhi, ushort addrlo, int count, byte[] inframe, byte[] outframe)
		{
			int addr = addrhi << 16 | addrlo;
			int cnt;
			if (outframe[0] != 0)
			{
				cnt = count;
			}
			else
			{
				this.flashrow = addr / 2;
				outframe[1] = (byte)(this.flashrow >> 16);
				outframe[2] = (byte)(this.flashrow >> 8);
				outframe[3] = (byte)this.flashrow;
				outframe[0] = 5;
				outframe[4] = 1;
				outframe[5] = inframe[0];
                count -= 2;
				if (count != 0)
				{
					Array.Copy(inframe, 2, inframe, 0, count);	// Keep inframe
				}
				cnt = count;
            }
			return cnt;
		}

        #region OverRideDispose
		/// <summary>
		/// Disposes the component container, which holds serialPort, and the finally block still
		/// runs the base Form disposal if that throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					this.DisposeComponents();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}
        #endregion  OverRideDispose
	}
}
