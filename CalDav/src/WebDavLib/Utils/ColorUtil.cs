//==============================================================================
// Project:     ICalUtils
// File:        ColorUtil.cs
// 
// http://msdn2.microsoft.com/en-us/library/system.drawing.color.fromknowncolor.aspx
// http://en.wikipedia.org/wiki/X11_colors#Q-S
// http://msdn2.microsoft.com/en-us/library/system.drawing.knowncolor.aspx
//==============================================================================


using System;
using System.Collections.Generic;
using System.Linq;

namespace WebDavLib.Utils {
	/// <summary>
	/// Static color helpers with two separate parts. The first is a lazily built table of X11 color
	/// names to "#RRGGBB" strings, which NameToColor and ColorToName read in opposite directions.
	/// The second maps Outlook category color numbers to color names.
	/// </summary>
	public class ColorUtil {
		#region X11 table for "NameToColor" and "ColorToName"
		/// <summary>
		/// Null until init runs, then filled once and kept for the process. Keys are lowercase
		/// names and values are uppercase hex strings. Several keys share one value, such as "aqua"
		/// and "cyan", or "gray" and "grey".
		/// </summary>
		static Dictionary<string, string> _x11table;

		// 參照 http://en.wikipedia.org/wiki/X11_colors#Q-S 的表格
		// 和 http://msdn2.microsoft.com/en-us/library/system.drawing.knowncolor.aspx 的比較
		// 找出差異的項目，如 teal, slategrey... 等。它們的值，則取自 knowncolor

		public static string NameToColor(string name) {
			// The table is null before the first init call, so every lookup builds it first. After
			// that, init returns at once.
			init();
			// The default comparer makes the lookup case-sensitive, so "teal" gives "#008080" but
			// "Teal" is not found. Anything not found, including a hex string like "#123456",
			// comes back unchanged, so callers can pass either form.
			if (_x11table.ContainsKey(name))
				return _x11table[name];
			else
				return name;
		}

		/// <summary>
		/// Reverse of NameToColor: a hex value is turned into a name if one is known. Otherwise the
		/// input is returned as given.
		/// </summary>
		public static string ColorToName(string color) {
			init();
			// ContainsValue and First both scan the whole table, and matching is exact and
			// case-sensitive, so "#ff0000" is not matched while "#FF0000" gives "red". When
			// several names share a value, as "#00FFFF" does for "aqua" and "cyan", the result is
			// whichever entry the dictionary enumerates first.
			if (_x11table.ContainsValue(color))
				return _x11table.First(x=>(x.Value==color)).Key;
			else
				return color;
		}

		#endregion

		#region Convert Outlook's CategoryColor(int) to WebColor(string;CSS3)
		/// <summary>
		/// 目前 Outlook 的 CategoryColor，都是使用 OlCategoryColor。
		/// 不過 CategoryColorTable 自己可以客制 color table
		/// 所以可能回傳其他色碼，以便參照客制內容
		/// </summary>
		public static string OlCategoryColor2ToWebColor(int color) {
			// The int is cast straight to the enum, whose members are numbered from 0 in
			// declaration order. For example, 1 becomes olCategoryColorRed and returns "red".
			// Numbers with no matching member reach no case and fall through to the final null.
			switch ((OlCategoryColor)color) {
				// Zero, meaning no category color, gives the same null as an unknown number.
				// Callers cannot tell the two apart.
				case OlCategoryColor.olCategoryColorNone: return null;
				case OlCategoryColor.olCategoryColorRed: return "red";
				case OlCategoryColor.olCategoryColorOrange: return "orange";
				// The result is a color name, not a hex value. Peach maps to the X11 name
				// "peachpuff", which NameToColor can turn into "#FFDAB9".
				case OlCategoryColor.olCategoryColorPeach: return "peachpuff";
				case OlCategoryColor.olCategoryColorYellow: return "yellow";
				case OlCategoryColor.olCategoryColorGreen: return "green";
				// Teal maps to "lightseagreen" rather than to the table's "teal" entry.
				case OlCategoryColor.olCategoryColorTeal: return "lightseagreen";
				case OlCategoryColor.olCategoryColorOlive: return "olive";
				case OlCategoryColor.olCategoryColorBlue: return "blue";
				case OlCategoryColor.olCategoryColorPurple: return "purple";
				case OlCategoryColor.olCategoryColorMaroon: return "maroon";
				// Steel and DarkSteel map to the lighter and darker steel blues, "lightsteelblue"
				// and "steelblue".
				case OlCategoryColor.olCategoryColorSteel: return "lightsteelblue";
				case OlCategoryColor.olCategoryColorDarkSteel: return "steelblue";
				case OlCategoryColor.olCategoryColorGray: return "gray";
				case OlCategoryColor.olCategoryColorDarkGray: return "darkgray";
				case OlCategoryColor.olCategoryColorBlack: return "black";
				case OlCategoryColor.olCategoryColorDarkRed: return "darkred";
				case OlCategoryColor.olCategoryColorDarkOrange: return "darkorange";
				// "darkpeach" is not a key in the X11 table, so NameToColor returns it unchanged.
				case OlCategoryColor.olCategoryColorDarkPeach: return "darkpeach";
				// "darkyellow" is not in the X11 table either, so it also passes through
				// NameToColor unchanged.
				case OlCategoryColor.olCategoryColorDarkYellow: return "darkyellow";
				// DarkGreen maps to "yellowgreen", not to the table's "darkgreen".
				case OlCategoryColor.olCategoryColorDarkGreen: return "yellowgreen";
				// "darkteal" has no X11 table entry and stays a bare name after NameToColor.
				case OlCategoryColor.olCategoryColorDarkTeal: return "darkteal";
				case OlCategoryColor.olCategoryColorDarkOlive: return "darkolivegreen";
				case OlCategoryColor.olCategoryColorDarkBlue: return "darkblue";
				case OlCategoryColor.olCategoryColorDarkPurple: return "darkviolet";
				// DarkMaroon maps to "palevioletred". Together with DarkPurple mapping to
				// "darkviolet", this shows that dark variants do not always take the "dark" prefix
				// of their base color.
				case OlCategoryColor.olCategoryColorDarkMaroon: return "palevioletred";
			}
			// Reached only for numbers outside the enum's 0 to 25 range, since every member has a
			// case above.
			return null;
		}

		/// <summary>
		/// Twenty-six members with implicit values 0 to 25. OlCategoryColor2ToWebColor casts raw
		/// ints to this enum, so inserting or reordering members changes which number maps to which
		/// color.
		/// </summary>
		public enum OlCategoryColor {
			olCategoryColorNone,
			olCategoryColorRed,
			olCategoryColorOrange,
			olCategoryColorPeach,
			olCategoryColorYellow,
			olCategoryColorGreen,
			olCategoryColorTeal,
			olCategoryColorOlive,
			olCategoryColorBlue,
			olCategoryColorPurple,
			olCategoryColorMaroon,
			olCategoryColorSteel,
			olCategoryColorDarkSteel,
			olCategoryColorGray,
			olCategoryColorDarkGray,
			olCategoryColorBlack,
			olCategoryColorDarkRed,
			olCategoryColorDarkOrange,
			olCategoryColorDarkPeach,
			olCategoryColorDarkYellow,
			olCategoryColorDarkGreen,
			olCategoryColorDarkTeal,
			olCategoryColorDarkOlive,
			olCategoryColorDarkBlue,
			olCategoryColorDarkPurple,
			olCategoryColorDarkMaroon
		}

		/*
		red              Red
		orange           Orange 
		peach 	         Peach 
		yellow 	         Yellow 
		green 	         Green 
		teal 	         Teal 
		olive 	         Olive 
		blue 	         Blue 
		purple 	         Purple 
		maroon 	         Maroon 
		steel 	         Steel 
		 darkSteel 	     Dark steel 
		 gray 	         Gray 
		 darkGray 	     Dark gray 
		 black 	         Black 
		 darkRed 	     Dark red 
		 darkOrange 	 Dark orange 
		 darkPeach 	     Dark peach 
		 darkYellow 	 Dark yellow 
		 darkGreen 	     Dark green 
		 darkTeal 	     Dark teal 
		 darkOlive 	     Dark olive 
		 darkBlue 	     Dark blue 
		 darkPurple 	 Dark purple 
		 darkMaroon      Dark maroon 
		 */
		#endregion

		#region X11 color table initialization
		public static void init() {
			// Once the table exists it is never rebuilt or changed, so later calls cost only this
			// null check.
			if (_x11table != null)
				return;

			// Created with the default string comparer, so keys are case-sensitive. This is why
			// the names below are all lowercase.
			_x11table = new Dictionary<string, string>() ;

			// Entries are set through the indexer, so a repeated key would silently replace the
			// earlier value instead of throwing. Entries are listed alphabetically by name.
			_x11table["aliceblue"]			= "#F0F8FF";
			_x11table["antiquewhite"]		= "#FAEBD7";
			_x11table["aqua"]				= "#00FFFF";
			_x11table["aquamarine"]			= "#7FFFD4";
			_x11table["azure"]				= "#F0FFFF";
			_x11table["beige"]				= "#F5F5DC";
			_x11table["bisque"]				= "#FFE4C4";
			_x11table["black"]				= "#000000";
			_x11table["blanchedalmond"]		= "#FFEBCD";
			_x11table["blue"]				= "#0000FF";
			_x11table["blueviolet"]			= "#8A2BE2";
			_x11table["brown"]				= "#A52A2A";
			_x11table["burlywood"]			= "#DEB887";
			_x11table["cadetblue"]			= "#5F9EA0";
			_x11table["chartreuse"]			= "#7FFF00";
			_x11table["chocolate"]			= "#D2691E";
			_x11table["coral"]				= "#FF7F50";
			_x11table["cornflowerblue"]		= "#6495ED";
			_x11table["cornsilk"]			= "#FFF8DC";
			_x11table["crimson"]			= "#DC143C";
			// Same value as "aqua", so ColorToName("#00FFFF") may return either name.
			_x11table["cyan"]				= "#00FFFF";
			_x11table["darkblue"]			= "#00008B";
			_x11table["darkcyan"]			= "#008B8B";
			_x11table["darkgoldenrod"]		= "#B8860B";
			_x11table["darkgray"]			= "#A9A9A9";
			_x11table["darkgreen"]			= "#006400";
			// British "grey" spellings are added beside each "gray" name, giving two keys per
			// value for all of these shades.
			_x11table["darkgrey"]			= "#A9A9A9";
			_x11table["darkkhaki"]			= "#BDB76B";
			_x11table["darkmagenta"]		= "#8B008B";
			_x11table["darkolivegreen"]		= "#556B2F";
			_x11table["darkorange"]			= "#FF8C00";
			_x11table["darkorchid"]			= "#9932CC";
			_x11table["darkred"]			= "#8B0000";
			_x11table["darksalmon"]			= "#E9967A";
			_x11table["darkseagreen"]		= "#8FBC8F";
			_x11table["darkslateblue"]		= "#483D8B";
			_x11table["darkslategray"]		= "#2F4F4F";
			_x11table["darkslategrey"]		= "#2F4F4F";
			_x11table["darkturquoise"]		= "#00CED1";
			_x11table["darkviolet"]			= "#9400D3";
			_x11table["deeppink"]			= "#FF1493";
			_x11table["deepskyblue"]		= "#00BFFF";
			_x11table["dimgray"]			= "#696969";
			_x11table["dimgrey"]			= "#696969";
			_x11table["dodgerblue"]			= "#1E90FF";
			_x11table["firebrick"]			= "#B22222";
			_x11table["floralwhite"]		= "#FFFAF0";
			_x11table["forestgreen"]		= "#228B22";
			// Same value as "magenta", another pair that shares one hex string.
			_x11table["fuchsia"]			= "#FF00FF";
			_x11table["gainsboro"]			= "#DCDCDC";
			_x11table["ghostwhite"]			= "#F8F8FF";
			_x11table["gold"]				= "#FFD700";
			_x11table["goldenrod"]			= "#DAA520";
			_x11table["gray"]				= "#808080";
			_x11table["green"]				= "#008000";
			_x11table["greenyellow"]		= "#ADFF2F";
			_x11table["grey"]				= "#808080";
			_x11table["honeydew"]			= "#F0FFF0";
			_x11table["hotpink"]			= "#FF69B4";
			_x11table["indianred"]			= "#CD5C5C";
			_x11table["indigo"]				= "#4B0082";
			_x11table["ivory"]				= "#FFFFF0";
			_x11table["khaki"]				= "#F0E68C";
			_x11table["lavender"]			= "#E6E6FA";
			_x11table["lavenderblush"]		= "#FFF0F5";
			_x11table["lawngreen"]			= "#7CFC00";
			_x11table["lemonchiffon"]		= "#FFFACD";
			_x11table["lightblue"]			= "#ADD8E6";
			_x11table["lightcoral"]			= "#F08080";
			_x11table["lightcyan"]			= "#E0FFFF";
			_x11table["lightgoldenrodyellow"]	= "#FAFAD2";
			_x11table["lightgray"]			= "#D3D3D3";
			_x11table["lightgreen"]			= "#90EE90";
			_x11table["lightgrey"]			= "#D3D3D3";
			_x11table["lightpink"]			= "#FFB6C1";
			_x11table["lightsalmon"]		= "#FFA07A";
			_x11table["lightseagreen"]		= "#20B2AA";
			_x11table["lightskyblue"]		= "#87CEFA";
			_x11table["lightslategray"]		= "#778899";
			_x11table["lightslategrey"]		= "#778899";
			_x11table["lightsteelblue"]		= "#B0C4DE";
			_x11table["lightyellow"]		= "#FFFFE0";
			_x11table["lime"]				= "#00FF00";
			_x11table["limegreen"]			= "#32CD32";
			_x11table["linen"]				= "#FAF0E6";
			_x11table["magenta"]			= "#FF00FF";
			_x11table["maroon"]				= "#800000";
			_x11table["mediumaquamarine"]	= "#66CDAA";
			_x11table["mediumblue"]			= "#0000CD";
			_x11table["mediumorchid"]		= "#BA55D3";
			_x11table["mediumpurple"]		= "#9370DB";
			_x11table["mediumseagreen"]		= "#3CB371";
			_x11table["mediumslateblue"]	= "#7B68EE";
			_x11table["mediumspringgreen"]	= "#00FA9A";
			_x11table["mediumturquoise"]	= "#48D1CC";
			_x11table["mediumvioletred"]	= "#C71585";
			_x11table["midnightblue"]		= "#191970";
			_x11table["mintcream"]			= "#F5FFFA";
			_x11table["mistyrose"]			= "#FFE4E1";
			_x11table["moccasin"]			= "#FFE4B5";
			_x11table["navajowhite"]		= "#FFDEAD";
			_x11table["navy"]				= "#000080";
			_x11table["oldlace"]			= "#FDF5E6";
			_x11table["olive"]				= "#808000";
			_x11table["olivedrab"]			= "#6B8E23";
			_x11table["orange"]				= "#FFA500";
			_x11table["orangered"]			= "#FF4500";
			_x11table["orchid"]				= "#DA70D6";
			_x11table["palegoldenrod"]		= "#EEE8AA";
			_x11table["palegreen"]			= "#98FB98";
			_x11table["paleturquoise"]		= "#AFEEEE";
			_x11table["palevioletred"]		= "#DB7093";
			_x11table["papayawhip"]			= "#FFEFD5";
			_x11table["peachpuff"]			= "#FFDAB9";
			_x11table["peru"]				= "#CD853F";
			_x11table["pink"]				= "#FFC0CB";
			_x11table["plum"]				= "#DDA0DD";
			_x11table["powderblue"]			= "#B0E0E6";
			_x11table["purple"]				= "#800080";
			_x11table["red"]				= "#FF0000";
			_x11table["rosybrown"]			= "#BC8F8F";
			_x11table["royalblue"]			= "#4169E1";
			_x11table["saddlebrown"]		= "#8B4513";
			_x11table["salmon"]				= "#FA8072";
			_x11table["sandybrown"]			= "#F4A460";
			_x11table["seagreen"]			= "#2E8B57";
			_x11table["seashell"]			= "#FFF5EE";
			_x11table["sienna"]				= "#A0522D";
			_x11table["silver"]				= "#C0C0C0";
			_x11table["skyblue"]			= "#87CEEB";
			_x11table["slateblue"]			= "#6A5ACD";
			_x11table["slategray"]			= "#708090";
			_x11table["slategrey"]			= "#708090";
			_x11table["snow"]				= "#FFFAFA";
			_x11table["springgreen"]		= "#00FF7F";
			_x11table["steelblue"]			= "#4682B4";
			_x11table["tan"]				= "#D2B48C";
			_x11table["teal"]				= "#008080";
			_x11table["thistle"]			= "#D8BFD8";
			_x11table["tomato"]				= "#FF6347";
			_x11table["turquoise"]			= "#40E0D0";
			_x11table["violet"]				= "#EE82EE";
			_x11table["wheat"]				= "#F5DEB3";
			_x11table["white"]				= "#FFFFFF";
			_x11table["whitesmoke"]			= "#F5F5F5";
			_x11table["yellow"]				= "#FFFF00";
			// Last entry. The table is complete once this assignment returns, and NameToColor and
			// ColorToName can use it.
			_x11table["yellowgreen"]		= "#9ACD32";
		}
		#endregion
	}
}
