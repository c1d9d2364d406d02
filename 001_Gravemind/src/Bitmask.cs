/*
 * Shows an 8-, 16- or 32-bit flag field as checkboxes in a DotNetBar group panel and turns the
 * checks back into a number. The constructor picks the width from t; Load parses Value's text into
 * bytes, splits them with ConvertToBoolArray and adds one box per bit, named from Items or hidden.
 * Update refreshes those boxes from a new value, Save folds them into a uint and Poke writes it at
 * Offset.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Collections.Generic;
using System.IO;

namespace HaloMap
{
	public class Bitmask : System.Windows.Forms.UserControl
	{
		private DevComponents.DotNetBar.Controls.GroupPanel groupPanel1;
		private System.ComponentModel.IContainer components = null;
		public string Description;
		public List<string> Items = new List<string>();
        /// <summary>
        /// Bit index for each entry of Items, matched by position; Load needs an entry here for
        /// every shown item.
        /// </summary>
        public List<int> Values = new List<int>();
		public object Value;
		public int Offset;
		public Type t;
        /// <summary>
        /// Bit width taken from t: 8, 16 or 32; any other type leaves it 0, so Load creates no
        /// boxes.
        /// </summary>
        private int size;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
            this.groupPanel1 = new DevComponents.DotNetBar.Controls.GroupPanel();
            this.SuspendLayout();
            this.groupPanel1.AutoSize = true;
            // 
            // groupPanel1
            // 
            this.groupPanel1.CanvasColor = System.Drawing.SystemColors.Control;
            this.groupPanel1.ColorSchemeStyle = DevComponents.DotNetBar.eDotNetBarStyle.Office2007;
            this.groupPanel1.Location = new System.Drawing.Point(12, 3);
            this.groupPanel1.Name = "groupPanel1";
            this.groupPanel1.Size = new System.Drawing.Size(385, 56);
            this.groupPanel1.Style.BackColor2SchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground2;
            this.groupPanel1.Style.BackColorGradientAngle = 90;
            this.groupPanel1.Style.BackColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground;
            this.groupPanel1.Style.BorderBottom = DevComponents.DotNetBar.eStyleBorderType.Solid;
            this.groupPanel1.Style.BorderBottomWidth = 1;
            this.groupPanel1.Style.BorderColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBorder;
            this.groupPanel1.Style.BorderLeft = DevComponents.DotNetBar.eStyleBorderType.Solid;
            this.groupPanel1.Style.BorderLeftWidth = 1;
            this.groupPanel1.Style.BorderRight = DevComponents.DotNetBar.eStyleBorderType.Solid;
            this.groupPanel1.Style.BorderRightWidth = 1;
            this.groupPanel1.Style.BorderTop = DevComponents.DotNetBar.eStyleBorderType.Solid;
            this.groupPanel1.Style.BorderTopWidth = 1;
            this.groupPanel1.Style.CornerDiameter = 4;
            this.groupPanel1.Style.CornerType = DevComponents.DotNetBar.eCornerType.Rounded;
            this.groupPanel1.Style.TextAlignment = DevComponents.DotNetBar.eStyleTextAlignment.Center;
            this.groupPanel1.Style.TextColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelText;
            this.groupPanel1.Style.TextLineAlignment = DevComponents.DotNetBar.eStyleTextAlignment.Near;
            this.groupPanel1.TabIndex = 0;
            this.groupPanel1.Text = "groupPanel1";
			// 
			// Bitmask
			// 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
			this.Controls.Add(this.groupPanel1);
			this.Name = "Bitmask";
			this.Size = new System.Drawing.Size(557,69);
			this.Load += new System.EventHandler(this.Bitmask_Load);
			this.ResumeLayout(false);
            this.PerformLayout();
		}

        public Bitmask(string Description, object Value, List<string> Items, List<int> Values, int Offset, Type t)
        {
			InitializeComponent();
			this.Description = Description;
			this.Value = Value;
			this.Items = Items;
            this.Values = Values;
			this.Offset = Offset;
			this.t = t;
			if (t == typeof(Byte))
			{
                size = 8;
			}
			else if (t == typeof(Int16))
			{
                size = 16;
			}
			else if (t == typeof(Int32))
			{
                size = 32;
			}
		}

		private void Bitmask_Load(object sender, EventArgs e)
		{
			Byte[] Bytes = new Byte[0];
			string Val = Value.ToString();
			// The byte is widened to short so GetBytes returns two bytes. Only the first 8 bits
			// are used because size is 8. The text may be signed or unsigned (an empty block's
			// placeholder is -1): it is read wider and cut to the field's width, keeping its bits.
			if (t == typeof(Byte)) { Bytes = BitConverter.GetBytes((short)(byte)Convert.ToInt16(Val)); }
			else if (t == typeof(Int16)) { Bytes = BitConverter.GetBytes((ushort)Convert.ToInt32(Val)); }
			else if (t == typeof(Int32)) { Bytes = BitConverter.GetBytes((uint)Convert.ToInt64(Val)); }
			// Bit k of the value is bits[k], least significant first; a byte field still yields 16
			// entries.
			bool[] bits = ConvertToBoolArray(Bytes);
			groupPanel1.Text = Description;
			List<CheckBox> cBoxes = new List<CheckBox>();
			// Only the first size items get boxes, and extra Items are ignored. Tag is the bit a
			// box mirrors, so Values[0] = 5 ties the first item to bit 5.
			for (int i = 0; i < size; i++)
			{
				CheckBox check = new CheckBox();
				if (i < Items.Count)
				{
					check.Text = Items[i];
                    check.Tag = Values[i];
				}
				else
				{
					check.Text = "Bit - " + i;
					check.Tag = i;
					check.Visible = false;
				}
				if (bits[(int)check.Tag]) { check.Checked = true; }
				cBoxes.Add(check);
			}
			cBoxes.Reverse();
			foreach (CheckBox check in cBoxes)
			{
				groupPanel1.Controls.Add(check);
				check.Dock = System.Windows.Forms.DockStyle.Top;
			}
		}

		public void Update(object Value)
		{
			Byte[] Bytes = new Byte[0];
			string Val = Value.ToString();
			if (t == typeof(Byte)) { Bytes = BitConverter.GetBytes((short)(byte)Convert.ToInt16(Val)); }
			else if (t == typeof(Int16)) { Bytes = BitConverter.GetBytes((ushort)Convert.ToInt32(Val)); }
			else if (t == typeof(Int32)) { Bytes = BitConverter.GetBytes((uint)Convert.ToInt64(Val)); }
			bool[] bits = ConvertToBoolArray(Bytes);
            // Needs the size boxes Load created. Each box is matched to its bit through Tag, not
            // by position, and both states are set so a cleared bit unchecks its box.
            for (int i = 0; i < size; i++)
			{
				CheckBox check = (CheckBox)groupPanel1.Controls[i];
                if (bits[(int)check.Tag])
                {
					check.Checked = true;
				} 
                else 
                {
					check.Checked = false;
				} 
			}
		}

		public uint Save()
		{
			List<bool> bits = new List<bool>();
			uint One = 1, Final = 0;
			// Each box sets or clears its Tag's bit, as Load read it. The named boxes come last in
			// Controls, so they win over a hidden box for the same bit.
			for (int i = 0; i < groupPanel1.Controls.Count; i++)
			{
				CheckBox check = (CheckBox)groupPanel1.Controls[i];
				// Example: boxes tagged 0 and 3 checked, the rest clear, give 1 | 8 = 9.
				One = (uint)1 << (int)check.Tag;
				Final = check.Checked ? Final | One : Final & ~One;
			}
			return Final;
		}

		/// <summary>
		/// Writes the flags into the running game, the same bytes PluginReader.Save writes to the
		/// file. Offset already holds MetaOffset, so it is the field's file position.
		/// </summary>
		public void Poke(Stream ps, int MetaOffset)
		{
			BinaryWriter bw = new BinaryWriter(ps);
			ps.Position = Offset;
			uint f = Save();
			// Writes only as many bytes as the field is wide, dropping the higher bits of f.
			if (t == typeof(byte)) bw.Write((byte)f);
			else if (t == typeof(short)) bw.Write((ushort)f);
			else if (t == typeof(int)) bw.Write(f);
			bw.Flush();
		}

		public static bool[] ConvertToBoolArray(byte[] Bytes)
		{
			bool[] bits = new bool[Bytes.Length * 8];
			for (int i = 0; i < Bytes.Length; i++)
			{
				// The byte becomes the low half of a two-byte buffer, so val reads back as 0 to
				// 255 on a little-endian machine; 0x05 gives true, false, true, then five false.
				byte[] MyByte = new byte[2];
				MyByte[0] = Bytes[i];
				int val = BitConverter.ToInt16(MyByte, 0);
				int mask = 0x1;

				for (int j = 0; j < 8; j++)
				{
					bits[(i*8)+j] = ((val & mask) > 0);
					mask <<= 1;
				}
			}
			return bits;
		}

		public static uint ConvertToInt(List<bool> Bits)
		{
			uint One = 1, Final = 0;
			// Bits[0] is the least significant bit: [true, false, true] gives 5. Entries past the
			// 32nd add nothing, since One shifts out to zero.
			for(int i = 0; i < Bits.Count; i++)
			{
				if (Bits[i])
				{
					Final += One;
				}
				One <<= 1;
			}
			return Final;
		}

		public static Byte[] ConvertToByteArray(List<bool> Bits)
		{
			int Val = 0;

			for (int i = 0; i < Bits.Count; i++)
			{
				Val = setBit(Val, i, Bits[i]);
			}

			Byte[] Result = BitConverter.GetBytes(Val);
			// Only Count / 8 whole bytes of the four-byte int are kept, low byte first on a
			// little-endian machine: 12 bits give one byte and lose bits 8 to 11.
			Byte[] Retrn = new Byte[Bits.Count / 8];
			for (int i = 0; i < Bits.Count / 8; i++)
			{
				Retrn[i] = Result[i];
			}
			return Retrn;
		}

		/// <summary>
		/// Sets or clears one bit: setBit(10, 0, true) gives 11 and setBit(10, 1, false) gives 8.
		/// </summary>
		private static int setBit(int integer, int bitIndex, bool onOff) 
		{
            if (onOff) 
            {
                integer = ((1 << bitIndex) | integer);
            }
            else
            {
                integer = ((~(1 << bitIndex)) & integer);
            }
                
			return integer;
		}
    }
}
