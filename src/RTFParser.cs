/*
 * Reads an RTF string one character at a time and reports what it finds to an RTFConvert, which
 * produces the output. Convert loops over braces, backslashes and plain characters. Plain runs
 * collect in buf, either as text or, after a backslash, as a keyword with an optional numeric
 * parameter, and process_text or process_kw flushes them when a delimiter arrives. A stack of
 * states, one per open brace, marks whether the current group is ordinary content, a font or color
 * table being built into RTFFont and RTFColor entries, or a part to skip. The converter's Init
 * runs before parsing, and Done runs after it whatever the outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WELROBEX {
	public class RTFParser
	{
		/// <summary>
		/// Normal content goes to the converter, Font and Color build table entries, Skip discards
		/// everything up to the group's closing brace, and Style drops both keywords and text
		/// because neither process method has a case for it.
		/// </summary>
		private enum State {Normal, Skip, Font, Color, Style};
		/// <summary>
		/// bText says whether buf holds text or a keyword name, bParam and bParamNeg track a
		/// parameter being read, and bStar marks a keyword after "\*". bNewState holds from an
		/// opening brace until the next flush, so the first keyword of a group knows it starts the
		/// group.
		/// </summary>
		private bool bNewState, bText, bParam, bParamNeg, bStar;
		/// <summary>
		/// current_char is the character under the cursor, or -1 at end of input; param accumulates
		/// the pending keyword's parameter.
		/// </summary>
		private int current_char, param;
		private TextReader rtf;
		private RTFConvert converter;
		private StringBuilder buf=new StringBuilder();
		private List<RTFColor> colortbl=new List<RTFColor>();
		private Dictionary<int, RTFFont> fonttbl=new Dictionary<int, RTFFont>();
		/// <summary>
		/// The font or color entry under construction; cleared when its ";" arrives or when its
		/// group returns to Normal.
		/// </summary>
		private RTFElement current_element;
		private Stack<State> states = new Stack<State>();
		private State current_state;
		private State save_state;
		private string error;

		public string getError()
		{
			return error;
		}

		/*********************************************************************/
		/* RTFParser               
		/*********************************************************************/
		public RTFParser(RTFConvert c, string s)
		{
			converter=c;
			// An empty or null string leaves rtf unset and records an error, so Convert returns -1
			// without calling the converter.
			if (string.IsNullOrEmpty(s))
			{
				error="empty rtf string";
				return;
			}
			rtf=new StringReader(s);
		}
		/*********************************************************************/
		/* ProcessHeader               
		/*********************************************************************/
		private void ProcessHeader()
		{
			// Requires the input to start with exactly "{\rtf" and may skip one version digit
			// after it. The opening brace is consumed without a push, so the brace that closes the
			// document is met with an empty stack and ends the loop.
			init_state();

			char[] s=new char[5];
			if (rtf.ReadBlock(s, 0, 5)<5)
				throw new Exception("invalid rtf");
			if (!"{\\rtf".Equals(new string(s)))
				throw new Exception("invalid rtf");
			current_char=rtf.Read();
			if (current_char>='0' && current_char<'9')
				current_char=rtf.Read();
			if (current_char==-1)
				throw new Exception("invalid rtf");
		}

		/*********************************************************************/
		/* hex2int               
		/*********************************************************************/
		private int hex2int(int c)
		{
			// Decodes one digit of a \'hh escape; any other character, including -1 at end of
			// input, throws and fails the conversion.
			if (c>='0' && c<='9')
				return (c-'0');
			if (c>='a' && c<='f')
				return (c-'a'+10);
			if (c>='A' && c<='F')
				return (c-'A'+10);
			throw new Exception("invalid hex");
		}

		/*********************************************************************/
		/* init_state               
		/*********************************************************************/
		private void init_state()
		{
			// Runs after every flush: the next characters count as text again and buf is emptied.
			param=0;
			bParam=false;
			bText=true;
			bParamNeg=false;
			bNewState=false;
			bStar=false;
			if (buf.Length>0)
				buf.Remove(0, buf.Length);
		}

		/*********************************************************************/
		/* getNextChar               
		/*********************************************************************/
		private int getNextChar()
		{
			// a "\n" or "\r" becomes a space (' '),
			// and any "\n" and "\r" following a space are dropped
			if (current_char==' ')
			{
				while ((current_char=rtf.Read())=='\n' || current_char=='\r');
			}
			else
			{
				current_char=rtf.Read();
				if (current_char=='\n' || current_char=='\r')
					current_char=' ';
			}
			return current_char;
		}

		/*********************************************************************/
		/* element_prop               
		/*********************************************************************/
		private void element_prop(Type type, string kw)
		{
			// The first keyword or text of a table entry creates its RTFFont or RTFColor through
			// the parameterless constructor. A brace opened inside an existing entry raises its
			// depth, so add_kw ignores that subgroup's keywords. Text passes a null keyword, which
			// only makes sure the entry exists.
			if (current_element==null)
			{
				current_element=(RTFElement)type.GetConstructor(Type.EmptyTypes).Invoke(null);
			}
			else if (bNewState)
				current_element.start_group();

			if (kw!=null)
				current_element.add_kw(kw, param, bParam);
		}

		/*********************************************************************/
		/* process_kw               
		/*********************************************************************/
		private void process_kw()
		{
			string kw=buf.ToString();
			if (bStar)
			{
				// A starred keyword only counts when it opens a group: the group becomes Skip if
				// the enclosing group is already skipped or SkipStar says so. Elsewhere a starred
				// keyword is dropped.
				bool bSkip=current_state==State.Skip || converter.SkipStar(kw, bNewState);
				if (bNewState)
				{
					if (bSkip)
						current_state=State.Skip;
				}
			}
			else
			{
				switch (current_state)
				{
					case State.Skip:
						// Advances through the binary payload counted by param so its bytes are
						// never read as braces; a '}' inside that span throws.
						if ("bin".Equals(kw))
							do
							{
								if (current_char=='}')
									throw new Exception("invalid bin count");
							} while(--param>0 && getNextChar()!=-1);
						break;

					case State.Font:
						element_prop(typeof(RTFFont), kw);
						break;

					case State.Color:
						element_prop(typeof(RTFColor), kw);
						break;

					case State.Normal:
						switch (kw)
						{
							// These keywords change only this group's state. The outer state is
							// restored at the closing brace, so "{\fonttbl{\f0 Arial;}}" is back
							// in Normal after its last brace.
							case "fonttbl":
								current_state=State.Font;
								break;
							case "colortbl":
								current_state=State.Color;
								break;
							case "pict":
								current_state=State.Skip;
								break;
							case "f":
								// A font is selected only if the table holds that index, and a
								// color only if the index is below the table size; \cf2 with three
								// entries picks the third.
								if (fonttbl.ContainsKey(param))
									converter.AddFont(fonttbl[param]);
								break;
							case "cf":
								if (param<colortbl.Count)
									converter.AddColor(colortbl[param], true);
								break;
							case "stylesheet":
								current_state=State.Style;
								break;
							default:
								// Other keywords, including control symbols such as "~", go to the
								// converter with their parameter and whether one was given.
								converter.AddKeyword(kw, param, bParam);
								break;
						}
						break;
				}
			}

			init_state();
		}

		/*********************************************************************/
		/* process_text               
		/*********************************************************************/
		private void process_text()
		{
			if (current_state!=State.Skip && buf.Length>0)
			{
				string text=buf.ToString();
				// Line breaks read as spaces (see getNextChar). In a table they only lay out the
				// entries, so they are no part of a name or of the ";" that ends an entry.
				if (current_state!=State.Normal)
					text=text.Trim();
				switch (current_state)
				{
					case State.Font:
						if (text.Length==0)
							break;
						element_prop(typeof(RTFFont), null);
						RTFFont f=current_element as RTFFont;
						// The ";" ends an entry. Text before it is the name, and an unterminated
						// chunk is kept as a provisional name, which stays if a bare ";" ends the
						// entry.
						if (text.EndsWith(";"))
						{
							if (text.Length>1)
								f.SetName(text.Substring(0, text.Length-1));
							// An entry without both index and name is discarded. An entry whose
							// index is already in the table makes Dictionary.Add throw, which
							// fails the conversion.
							if (f.IsValid())
								fonttbl.Add(f.getIndex(), f);
							
							current_element=null;
						}
						else
							f.SetName(text);
						break;
						
					case State.Color:
						// A bare ";" still creates an entry, which stays in auto mode. Example:
						// "{\colortbl;\red255\green0\blue0;}" gives entry 0 auto and entry 1 red.
						element_prop(typeof(RTFColor), null);
						if (text.EndsWith(";"))
						{
							colortbl.Add(current_element as RTFColor);
							current_element=null;
						}
						break;

					case State.Normal:
						// Normal text is passed untrimmed, so spaces between words survive.
						converter.AddText(text);
						break;
				}
			}

			init_state();
		}

		/*********************************************************************/
		/* Convert               
		/*********************************************************************/
		public int Convert()
		{
			// Returns 0 on success, 1 when parsing threw, and -1 when setup failed or Done threw;
			// the message comes from getError.
			if (error!=null)
				return -1;
			if (converter==null)
			{
				error="no converter";
				return -1;
			}

			int ret=0;
			try
			{
				converter.Init();
				ProcessHeader();

				states.Clear();
				current_state=State.Normal;
				colortbl.Clear();
				fonttbl.Clear();
				while (true)
				{
					// The pending token is flushed before the pop, so it is handled under the
					// state of the group it belongs to.
					if (current_char=='}')
					{
						if (bText)
							process_text();
						else
							process_kw();
						if (states.Count==0)
							break;
						save_state=current_state;
						current_state=states.Pop();
						// Returning to Normal drops any entry and lets the converter close its
						// group. Inside a table, a subgroup that was not skipped lowers the
						// entry's depth; a skipped one never raised it, since Skip keywords never
						// reach element_prop.
						if (current_state==State.Normal)
						{
							current_element=null;
							converter.StopGroup();
						}
						else if (save_state!=State.Skip && current_element!=null)
							current_element.stop_group();
					}
					else if (current_char=='{')
					{
						if (bText)
							process_text();
						else
							process_kw();
						// The saved state is restored at the closing brace and is also inherited
						// by the new group; the converter only hears of groups opened in Normal
						// content.
						states.Push(current_state);
						bNewState=true;
						if (current_state==State.Normal)
							converter.StartGroup();
					}
					else if (current_char=='\\')
					{
						if (getNextChar()==-1)
							break;
						// Escaped "\\", "\{", "\}" and "\'" are literal text, and a pending
						// keyword is flushed first. \'hh is decoded into one character code, e.g.
						// \'e9 gives 14*16+9 = 233, which is appended below as text.
						if ("\\{}'".IndexOf((char)current_char)>=0)
						{
							if (!bText)
								process_kw();
							if (current_char=='\'')
							{
								current_char=hex2int(getNextChar())<<4;
								current_char+=hex2int(getNextChar());
							}
						} 
						else
						{
							if (buf.Length>0)
							{
								if (bText)
									process_text();
								else
									process_kw();
							}
							bText=false;
							if (current_char=='*')
							{
								if (getNextChar()==-1)
									break;
								if (current_char!='\\')
									throw new Exception("invalid * sequence - expected '\\', found: " + current_char);
								if (getNextChar()==-1)
									break;
								if ((current_char<'a' || current_char>'z') &&
										(current_char<'A' || current_char>'Z'))
									throw new Exception("invalid * sequence - expected <alpha>, found: "+current_char);
									
								bStar=true;
							}
							else if ((current_char<'a' || current_char>'z') && (current_char<'A' || current_char>'Z'))
							{
								buf.Append((char)current_char);
								process_kw();
								if (getNextChar()==-1)
									break;
								continue;
							}
						}
						buf.Append((char)current_char);
					}
					else
					{
						if (bText)
							buf.Append((char)current_char);
						else
						{
							if (bParam)
							{
								// Digits build param = param*10 + digit, or minus the digit after
								// a '-': "\li-20" gives 0, then -2, then -20.
								if (current_char>='0' && current_char<='9')
								{
									param*=10;
									param+=bParamNeg?'0'-current_char : current_char-'0';
								}
								else
								{
									process_kw();
									// A space delimiter is consumed; any other character is
									// reprocessed by continue.
									if (current_char!=' ')
										continue;
								}
							}
							else
							{
								// Letters extend the name, and a digit or '-' starts the
								// parameter; "\fs24 " yields kw "fs" with param 24.
								if ((current_char>='a' && current_char<='z') ||
									(current_char>='A' && current_char<='Z'))
									buf.Append((char)current_char);
								else if (current_char=='-' || (current_char>='0' && current_char<='9'))
								{
									bParam=true;
									if (current_char=='-')
										bParamNeg=true;
									else
										param=current_char-'0';
								}
								else
								{
									process_kw();
									if (current_char!=' ')
										continue;
								}
							}
						}
					}
					getNextChar();
					if (current_char==-1)
						break;
				}
				if (states.Count>0)
					throw new Exception("opened groups= "+states.Count);
			}
			catch (Exception ex)
			{
				// Any exception, including one from a converter callback, becomes the message and
				// return value 1.
				error=ex.Message;
				if (string.IsNullOrEmpty(error))
					error="unknown error";
				ret=1;
			}
			
			try
			{
				// Done runs whether or not parsing succeeded; its own message is appended to an
				// earlier one after a line break, and the result becomes -1.
				converter.Done(ret==0);
			}
			catch (Exception ex)
			{
				if (string.IsNullOrEmpty(ex.Message) && string.IsNullOrEmpty(error))
					error="unknown error";
				else if (string.IsNullOrEmpty(error))
					error=ex.Message;
				else if (!string.IsNullOrEmpty(ex.Message))
					error+="\r\n"+ex.Message;
				ret=-1;
			}
			return ret;
		}
	}
}
