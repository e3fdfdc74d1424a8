/*
 * Runs RTFParser with either the HTML or the plain-text converter writing into a StringWriter.
 * Convert returns the parser's code together with its error text: 0 on success, -1 for empty input
 * and 1 for the parse errors shown.
 */
using System.IO;
using WELROBEX;
using Xunit;

public class RTFTests
{
	private static int Convert(string rtf, bool html, out string output, out string error)
	{
		StringWriter writer=new StringWriter();
		RTFParser parser=new RTFParser(html ? new RTFConvertHTML(writer) : new RTFConvertText(writer), rtf);
		int ret=parser.Convert();
		output=writer.ToString();
		error=parser.getError();
		return ret;
	}

	[Fact]
	public void HtmlKeepsStylesTablesAndCharactersAndLeavesOutHiddenGroups()
	{
		// The first color table entry is empty, so \cf1 is 255,128,0, giving #ff8000. \fs24 counts
		// half-points, giving 12pt. The info, generator and pict groups produce no output.
		string rtf=@"{\rtf1\ansi{\fonttbl{\f0\fswiss Arial;}}{\colortbl;\red255\green128\blue0;}"+
			@"{\info{\title Secret}}{\*\generator Gen}{\pict 0a0b}"+
			@"\f0\fs24\cf1 Hi {\b bold} {\i it}\'e9 \{x\}\par\intbl A\cell B\cell\row\pard end}";
		Assert.Equal(0, Convert(rtf, true, out string html, out _));
		Assert.Equal("<span style=\"font-family:'Arial';font-size:12pt;color:#ff8000;\">Hi "+
			"<span style=\"font-weight:bold;\">bold</span> <span style=\"font-style:italic;\">it</span>&#xe9; {x}<br>"+
			"<table border=1><tr><td>A<td>B</table>end</span>", html);
	}

	[Fact]
	public void TablesReadEntriesAcrossLineBreaks()
	{
		// Font and color entries are split across CRLF, and Courier holds a nested \*\falt group.
		// \cf2 picks blue and \cf1 picks red.
		string rtf="{\\rtf1{\\fonttbl{\\f0 Arial;\r\n}\r\n{\\f1 Courier{\\*\\falt Mono};}}{\\colortbl;\r\n\\red255\\green0\\blue0;\r\n\\red0\\green0\\blue255;}"+
			"\\f0\\cf2 a\\f1\\cf1 b}";
		Assert.Equal(0, Convert(rtf, true, out string html, out _));
		Assert.Equal("<span style=\"font-family:'Arial';color:#0000ff;\">a<span style=\"font-family:'Courier';color:#ff0000;\">b</span></span>", html);
	}

	[Fact]
	public void TextKeepsBreaksOnly()
	{
		// \par, \line, \page and \column each become CRLF. The starred group is dropped and \b
		// adds nothing to the text output.
		Assert.Equal(0, Convert(@"{\rtf1\ansi a\par b\line c\page d\column e{\*\x skip}\b f}", false, out string text, out _));
		Assert.Equal("a\r\nb\r\nc\r\nd\r\nef", text);
	}

	[Fact]
	public void BadRtfReportsErrors()
	{
		// Each failure returns its code and leaves a matching error text behind.
		Assert.Equal(-1, Convert("", true, out _, out string error));
		Assert.Equal("empty rtf string", error);
		Assert.Equal(1, Convert(@"{\rtx1 a}", true, out _, out error));
		Assert.Equal("invalid rtf", error);
		Assert.Equal(1, Convert(@"{\rtf1 {a", true, out _, out error));
		Assert.Equal("opened groups= 1", error);
		Assert.Equal(1, Convert(@"{\rtf1 \'zz}", true, out _, out error));
		Assert.Equal("invalid hex", error);
	}
}
