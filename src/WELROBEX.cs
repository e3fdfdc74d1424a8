/*
 * Defines the table entries the parser builds and the converters it feeds. RTFElement tracks how
 * deep inside an entry the parser is, so RTFColor and RTFFont take keywords only at the entry's
 * top level. RTFConvert is a base of empty callbacks holding the output writer; RTFConvertText
 * writes only text and line breaks, and RTFConvertHTML turns formatting keywords into CSS span
 * elements and table tags. The HTML converter buffers style declarations in SPAN and writes them
 * as a span just before the next text or group. A stack keeps the count of open spans for each
 * group, so each closing brace closes exactly its own spans.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Collections;


namespace WELROBEX
{
	/// <summary>
	/// groups is zero at the entry's own level; the parser moves it at braces inside the entry, and
	/// closing more groups than were opened throws.
	/// </summary>
	public class RTFElement
	{
		/*********************************************************************/
		/* RTFElement
		/*********************************************************************/
		protected int groups;

		/*********************************************************************/
		/* start_group               
		/*********************************************************************/
		public virtual void start_group()
		{
			 groups++;
		}

		/*********************************************************************/
		/* stop_group               
		/*********************************************************************/
		public virtual void stop_group()
		{
			groups--;
			if (groups < 0)
			{
				throw new Exception("no corresponding }");
			}
		}

		/*********************************************************************/
		/* add_kw               
		/*********************************************************************/
		public virtual void add_kw(string kw, int p, bool bParam)
		{
		}

	}

	public class RTFColor:RTFElement
	{
		/// <summary>
		/// Components start at zero. auto stays true until a keyword sets something, so an entry
		/// with no keywords reports getAuto true.
		/// </summary>
		private byte red;
		private byte green;
		private byte blue;
		private bool auto = true;
		private byte ctint=255;
		private byte cshade=255;
		/*********************************************************************/
		/* add_kw               
		/*********************************************************************/
		public override void add_kw(string kw, int p, bool bParam)
		{
            
			// Only top-level keywords set components, and the byte cast keeps the low eight bits,
			// so 300 becomes 44. An unknown top-level keyword returns before auto is cleared,
			// while any keyword in a nested group clears it.
			if (groups == 0)
			{
				switch (kw)
				{
					case "red": red = (byte)p; break;
					case "green": green = (byte)p; break;
					case "blue": blue = (byte)p; break;
					case "ctint": ctint = (byte)p; break;
					case "cshade": cshade = (byte)p; break;
					default: return;
				}
			}
			auto = false;

		}

		/*********************************************************************/
		/* getColor               
		/*********************************************************************/
		public int getColor()
		{
			// Packs the components as 0xRRGGBB: red 255, green 128, blue 0 give 0xFF8000, which is
			// 16744448.
			return (red<<16)+(green<<8)+blue;
		}

		/*********************************************************************/
		/* getAuto               
		/*********************************************************************/
		public bool getAuto()
		{
			return auto;
		}
	}

	public class RTFFont:RTFElement
	{
		/// <summary>
		/// index -1 and a null name mean unset; IsValid needs both set.
		/// </summary>
		private int index=-1;
		private string family=string.Empty;
		private string name=null;

		/*********************************************************************/
		/* add_kw               
		/*********************************************************************/
		public override void add_kw(string kw, int p, bool bParam)
		{
			// Keywords in nested groups are ignored. Family keywords map to lowercase names,
			// "fnil" clears the family, and unknown keywords change nothing.
			if (groups == 0)
			{
				switch (kw)
				{
					case "f":
						index = p;
						break;
					case "fnil":
						family = string.Empty;
						break;
					case "froman":
						family = "roman";
						break;
					case "fswiss":
						family = "swiss";
						break;
					case "fmodern":
						family = "modern";
						break;
					case "fscript":
						family = "script";
						break;
					case "fdecor":
						family = "decor";
						break;
					case "ftech":
						family = "tech";
						break;
					case "fbidi":
						family = "bidi";
						break;
				}
			}
		}

		/*********************************************************************/
		/* SetName               
		/*********************************************************************/
		public void SetName(string s)
		{
			name=s;
		}

		/*********************************************************************/
		/* IsValid               
		/*********************************************************************/
		public bool IsValid()
		{
			return index>=0 && !string.IsNullOrEmpty(name);
		}

		/*********************************************************************/
		/* getIndex               
		/*********************************************************************/
		public int getIndex()
		{
			return index;
		}

		/*********************************************************************/
		/* getName               
		/*********************************************************************/
		public string getName()
		{
			return name;
		}

		/*********************************************************************/
		/* getFamily               
		/*********************************************************************/
		public string getFamily()
		{
			return family;
		}

	}

	/// <summary>
	/// Empty callbacks the parser calls as it goes: Init first, then text, keywords, fonts, colors
	/// and group starts and stops, and Done last.
	/// </summary>
	public class RTFConvert
	{
		protected TextWriter output;

		/*********************************************************************/
		/* RTFConvert               
		/*********************************************************************/
		private RTFConvert()
		{
		}

		/*********************************************************************/
		/* RTFConvert               
		/*********************************************************************/
		public RTFConvert(TextWriter s)
		{
			// The parameterless constructor is private, so subclasses must pass the writer through
			// this one.
			output = s;
		}	

		/*********************************************************************/
		/* Init               
		/*********************************************************************/
		public virtual void Init()
		{

		}

		/*********************************************************************/
		/* Done               
		/*********************************************************************/
		public virtual void Done(bool bSuccess)
		{

		}
		/*********************************************************************/
		/* AddText               
		/*********************************************************************/
		public virtual void AddText(string s)
		{
		}

		/*********************************************************************/
		/* AddKeyword               
		/*********************************************************************/
		public virtual void AddKeyword(string s, int p, bool bParam)
		{
		}

		/*********************************************************************/
		/* AddFont               
		/*********************************************************************/
		public virtual void AddFont(RTFFont f)
		{

		}

		/*********************************************************************/
		/* AddColor               
		/*********************************************************************/
		public virtual void AddColor(RTFColor c, bool foreground)
		{
		}


		/*********************************************************************/
		/* SkipStar               
		/*********************************************************************/
		public virtual bool SkipStar(string s, bool bGroup)
		{
			// Returning true skips every group opened by a starred keyword.
			return true;
		}

		/*********************************************************************/
		/* StartGroup               
		/*********************************************************************/
		public virtual void StartGroup()
		{
		}

		/*********************************************************************/
		/* StopGroup               
		/*********************************************************************/
		public virtual void StopGroup()
		{
		}

	}

	/// <summary>
	/// Keeps only text and breaks; fonts, colors and formatting fall to the base class's empty
	/// methods.
	/// </summary>
	public class RTFConvertText : RTFConvert
	{
		/*********************************************************************/
		/* RTFConvertText               
		/*********************************************************************/
		public RTFConvertText(TextWriter s):base(s)
		{
		}

		/*********************************************************************/
		/* AddKeyword               
		/*********************************************************************/
		public override void AddKeyword(string s, int p, bool bParam)
		{
			switch (s)
			{
				// Each of these four keywords becomes a CRLF; other keywords write nothing.
				case "par":output.Write("\r\n");break;
				case "line":output.Write("\r\n");break;
				case "page":output.Write("\r\n");break;
				case "column":output.Write("\r\n");break;
			}
		}

		/*********************************************************************/
		/* AddText               
		/*********************************************************************/
		public override void AddText(string s)
		{
			output.Write(s);
		}
	}

	public class RTFConvertHTML : RTFConvert
	{
		/// <summary>
		/// The spanGroups depth at which \info was seen, or -1; while it is set, AddText writes
		/// nothing.
		/// </summary>
		private int info_group;
		/// <summary>
		/// Spans opened in the current group and not yet closed.
		/// </summary>
		private int group_level=0;
		/// <summary>
		/// One saved group_level per open group, including the base level pushed by Init.
		/// </summary>
		private Stack<int> spanGroups=new Stack<int>();
		/// <summary>
		/// Pending CSS declarations, written as a span before the next text or group and then
		/// cleared.
		/// </summary>
		private string SPAN;
		/// <summary>
		/// Keyword and its replacement, searched in order by the default case of AddKeyword.
		/// </summary>
		public static string[,] rtf2html = {{"~",		"&nbsp;"},
											{"par",		"<br>"},
											{"sect",	"<br>"},
											{"line",	"<br>"},
											{"page",	"<br>"},
											{"column",	"<br>"},
											{"emdash",	"-"},
											{"endash",	"-"},
											{"emspace",	"&nbsp;"},
											{"enspace",	"&nbsp;"},
											{"qmspace",	"&nbsp;"},
											{"bullet",	"&#8226;"},
											{"lquote",	"'"},
											{"rquote",	"'"},
											{"ldblquote","\""},
											{"rdblquote","\""},
											{"_",		"-"},
											{"tab",		"&nbsp;"},
											{"~",		"&nbsp;"}};
		/// <summary>
		/// Which table parts are open; each open part also holds one level on spanGroups.
		/// </summary>
		private bool bTable=false;
		private bool bRow=false;
		private bool bCell=false;

		/*********************************************************************/
		/* RTFConvertHTML               
		/*********************************************************************/
		public RTFConvertHTML(TextWriter s):base(s)
		{
			
		}

		/*********************************************************************/
		/* Init               
		/*********************************************************************/
		public override void Init()
		{
			info_group=-1;
			bTable=false;
			bRow=false;
			bCell=false;
			spanGroups.Clear();
			group_level=0;
			SPAN=string.Empty;
			// Opens the base level, so Done can close every level, including this one.
			StartGroup();
		}

		/*********************************************************************/
		/* CloseTable               
		/*********************************************************************/
		private void CloseTable()
		{
			// Closes cell, row and table levels in reverse order of opening, so spans opened
			// inside each are closed with it.
			if (bTable)
			{
				if (bCell)
				{
					bCell=false;
					StopGroup();
				}
				if (bRow)
				{
					bRow=false;
					StopGroup();
				}
				output.Write("</table>");
				bTable=false;
				StopGroup();
			}
		}


		/*********************************************************************/
		/* Done               
		/*********************************************************************/
		public override void Done(bool bSuccess)
		{
			// After the table, every remaining level is popped, so each span still open gets its
			// closing tag even after a failed parse.
			CloseTable();
			while (spanGroups.Count>0)
			{
				StopGroup();
			}
		}

		/*********************************************************************/
		/* AddFont               
		/*********************************************************************/
		public override void AddFont(RTFFont f)
		{
			string fontname=f.getFamily();
			if (string.IsNullOrEmpty(fontname))
			{
				fontname=f.getName();
			}
			else
			{
				fontname=fontname+","+f.getName();
			}
			// The value written is the quoted font name from css_font_name; fonts reaching here
			// come from the parser's table, which holds only entries with a name.
			add_SPAN("font-family",css_font_name(f.getName()));
		}

		/*********************************************************************/
		/* css_font_name               
		/*********************************************************************/
		private static string css_font_name(string s)
		{
			// Wraps the name in single quotes and drops control characters, quotes, backslash,
			// ';', '<', '>' and '&' so the name cannot end the CSS value.
			StringBuilder sb=new StringBuilder("'");
			foreach (char ch in s)
			{
				if (ch<' ' || ch=='\'' || ch=='"' || ch=='\\' || ch==';' || ch=='<' || ch=='>' || ch=='&')
					continue;
				sb.Append(ch);
			}
			sb.Append("'");
			return sb.ToString();
		}

		/*********************************************************************/
		/* AddColor               
		/*********************************************************************/
		public override void AddColor(RTFColor c, bool foreground)
		{
			// Only foreground colors are written. An auto entry becomes black and others six hex
			// digits, e.g. pure blue 255 gives "#0000ff".
			if (foreground)
			{
				if (c.getAuto())
					add_SPAN("color","black");
				else
					add_SPAN("color","#"+c.getColor().ToString("x").PadLeft(6,'0'));
			}
		}

		/*********************************************************************/
		/* AddKeyword               
		/*********************************************************************/
		public override void AddKeyword(string s, int p, bool bParam)
		{
			switch (s)
			{
				case "info":
					// Text is suppressed until StopGroup pops back to this depth. Init's base
					// level plus "{\info" give depth 2, and the closing brace sees Count 2 and
					// clears it.
					info_group=spanGroups.Count;
					break;
				case "b":
					// \b and \i switch on, and with an explicit zero such as \b0 they switch off.
					add_SPAN("font-weight",(bParam && p==0)?"normal":"bold");
					break;
				case "i":
					add_SPAN("font-style",(bParam && p==0)?"normal":"italic");
					break;
				case "plain":
					// Replaces the pending styles and writes them at once as a new span; earlier
					// spans stay open.
					SPAN="font-style: normal; font-weight: normal;";
					WriteSpan();
					break;
				case "pard":
					// Closes the spans of the current group and discards pending styles.
					while (group_level > 0)
					{
						output.Write("</span>");
						group_level--;
					}
					SPAN=string.Empty;
					break;
				case "fs":
					// \fs counts half-points: \fs24 gives 12pt, and an odd value rounds down.
					add_SPAN("font-size",(p/2)+"pt");
					break;
				case "intbl":
					// Opens whatever of table, row and cell is missing, each as its own group
					// level so spans inside close with it.
					if (!bRow)
					{
						if (!bTable)
						{
							StartGroup();
							bTable=true;
							output.Write("<table border=1>");
						}
						bRow=true;
						StartGroup();
						output.Write("<tr>");
					}
					if (!bCell)
					{
						bCell=true;
						StartGroup();
						output.Write("<td>");
					}
					break;
				case "row":
					// \row closes the cell and row but not the table; WriteSpan closes the table
					// when content appears outside a row.
					if (bCell)
					{
						StopGroup();
						bCell=false;
					}
					if (bRow)
					{
						StopGroup();
						bRow=false;
					}
					break;
				case "cell":
					if (bCell)
					{
						StopGroup();
						bCell=false;
					}
					break;
				default:
					// The first matching row wins; keywords not in the table write nothing.
					for (int i=0; i<rtf2html.GetUpperBound(0); i++)
					{
						if (rtf2html[i, 0].Equals(s))
						{
							output.Write(rtf2html[i, 1]);
							break;
						}
					}
					break;
			}
		
		}

		/*********************************************************************/
		/* WriteSpan               
		/*********************************************************************/
		private void WriteSpan()
		{
			// Runs before text and group starts. Outside a row an open table is closed first, and
			// a pending SPAN becomes one span counted in group_level.
			if (!bRow)
				CloseTable();

			if (!SPAN.Equals(string.Empty))
			{
				output.Write("<span style=\""+html_encode(SPAN)+"\">");
				group_level++;
				SPAN=string.Empty;
			}
		}

		/*********************************************************************/
		/* AddText               
		/*********************************************************************/
		public override void AddText(string s)
		{
			// In a row without an open cell, text opens a cell first.
			if (info_group>=0)
				return;
			if (bRow && !bCell)
			{
				bCell=true;
				StartGroup();
				output.Write("<td>");
			}
			WriteSpan();
			output.Write(html_encode(s));
		}
		/*********************************************************************/
		/* StartGroup               
		/*********************************************************************/
		public override void StartGroup()
		{
			// Pending styles are flushed into the outer group before its count is saved, and the
			// new group starts with no spans.
			WriteSpan();
			spanGroups.Push(group_level);
			group_level=0;
		}

		/*********************************************************************/
		/* StopGroup               
		/*********************************************************************/
		public override void StopGroup()
		{
			// More closes than opens throws. Leaving the \info depth re-enables text, and this
			// group's spans are closed before the outer count returns.
			if (spanGroups.Count==0)
				throw new Exception("no corresponding group closing '}'");
			if (spanGroups.Count<=info_group)
				info_group=-1;
			while (group_level > 0)
			{
				output.Write("</span>");
				group_level--;
			}
			group_level=spanGroups.Pop();
		}

		/*********************************************************************/
		/* SkipStar               
		/*********************************************************************/
		public override bool SkipStar(string s, bool bGroup)
		{
			return true;
		}

		/*********************************************************************/
		/* add_SPAN               
		/*********************************************************************/
		private void add_SPAN(string s, string v)
		{
			// An existing property keeps its place and gets the new value: for "font-weight:bold;"
			// and "normal", i goes from 0 to 11 at the colon, j is 16, "bold" is removed and
			// "normal" inserted. So \b then \b0 before any text leaves one declaration.
			int i=SPAN.IndexOf(s+":");
			if (i<0)
				SPAN+=s+":"+v+";";
			else
			{
				i=i+s.Length;
				int j=SPAN.IndexOf(';', i);
				if (j<0)
					SPAN=SPAN.Substring(1, i)+v;
				else
					SPAN=SPAN.Remove(i+1, j-i-1).Insert(i+1, v);
			}
		}

		/*********************************************************************/
		/* html_encode               
		/*********************************************************************/
		private string html_encode(string s)
		{
			// Escapes '&', '<', '>' and '"' so text cannot open tags and a style cannot end its
			// attribute; the single quotes from css_font_name pass unchanged inside the
			// double-quoted style.
			StringBuilder sb=new StringBuilder();
			foreach (char ch in s)
			{
				// Non-ASCII and control characters become hex references. For example é (233)
				// becomes &#xe9;.
				if (ch>127 || ch<' ')
					sb.Append("&#x"+Convert.ToString((int)ch, 16)+";");
				else if (ch=='&')
					sb.Append("&amp;");
				else if (ch=='<')
					sb.Append("&lt;");
				else if (ch=='>')
					sb.Append("&gt;");
				else if (ch=='"')
					sb.Append("&quot;");
				else
					sb.Append(ch);
			}
			return sb.ToString();
		}
	}
}
