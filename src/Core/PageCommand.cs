/*
 * Turns one pipe-separated text message from the toast page into a PageCommand shape. Parse checks
 * the prefix, splits the rest into a verb and its fields, and picks a case by verb and field
 * count. Small Try helpers then check each field. Any mismatch or failed check gives Unknown
 * holding the original text. No state is shared, so each call stands alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SoldeZo.Core
{
	/// <summary>
	/// What the toast page's JavaScript said to us, decoded. 
	/// </summary>
	/// <remarks>
	/// A record type: each of these carries data and none of them carries an
	/// identity that ever matters, so a shape nobody planned for still prints a
	/// meaningful line and equal commands still match when asked. `abstract` with
	/// a private constructor, so nothing can be one and only the nested shapes
	/// below derive from it.
	/// </remarks>
	internal abstract record PageCommand
	{
		/// The first segment of every message; anything else is noise to ignore.
		public const string Prefix = "slmod|toolkit|";

		/// The most rectangles one message may carry. A sanity bound, not a
		/// performance one, so a malformed or hostile page cannot make the game
		/// deserialise an oversized list.
		public const int MaxRects = 64;

		private PageCommand()
		{
		}

		public sealed record Ready : PageCommand;
		public sealed record NoScript : PageCommand;
		public sealed record Click(ToastId Id) : PageCommand;
		public sealed record Gone(ToastId Id, int Count, bool IsClosedByPlayer) : PageCommand;
		public sealed record Rects(IReadOnlyList<NormalRect> Boxes) : PageCommand;
		public sealed record Typing(bool IsTyping) : PageCommand;

		/// A message that is not ours, or ours but not understood by this build.
		public sealed record Unknown(string Text) : PageCommand;

		/// True for our messages, whether or not we understand them - decoding is a
		/// separate, total step that cannot fail.
		public static bool IsOurs( string message ) => message is not null
			&& message.StartsWith( Prefix, StringComparison.Ordinal );

		/// Decode one message from the page. Total: a message that does not decode
		/// comes back as <see cref="Unknown"/>, never a null or an exception, so
		/// the caller has exactly one shape to branch on.
		public static PageCommand Parse( string message )
		{
			if (!IsOurs( message ))
				return new Unknown( message );

			// Split always returns at least one element, so parts[0] exists even for a bare
			// prefix. For example, "slmod|toolkit|gone|7|2|closed" becomes
			// ["gone","7","2","closed"].
			string[] parts = message[Prefix.Length..].Split( '|' );

			// Matching on the verb and the field count together sends a message with extra or
			// missing fields to default. A failed when guard also falls through to default.
			switch ((parts[0], parts.Length))
			{
				case ("ready", 1): return new Ready();
				case ("noscript", 1): return new NoScript();

				case ("click", 2) when TryId( parts[1], out var id):
					return new Click( id );

				case ("gone", 4)
					when TryId( parts[1], out var id ) && TryCount( parts[2], out var count )
					&& TryHowGone( parts[3], out var isClosedByPlayer ):
					return new Gone( id, count, isClosedByPlayer );

				case ("rects", 2) when TryRects( parts[1], out var boxes ):
					return new Rects( boxes );

				case ("typing", 2) when parts[1] is "1" or "0":
					return new Typing( parts[1] == "1" );

				default:
					return new Unknown( message );
			}
		}

		static bool TryId( string text, out ToastId id )
		{
			// NumberStyles.None rejects signs, spaces and decimals, and overflow makes TryParse
			// fail. The value > 0 check rejects "0".
			bool valid = long.TryParse( text, NumberStyles.None, CultureInfo.InvariantCulture, out long value ) && value > 0;

			// The out parameter must be assigned on every path, so id is set even when valid is
			// false.
			id = new ToastId( value );
			return valid;
		}

		static bool TryCount( string text, out int count ) =>
			int.TryParse( text, NumberStyles.None, CultureInfo.InvariantCulture, out count ) && count > 0;

		static bool TryHowGone( string text, out bool isClosedByPlayer )
		{
			// "closed" gives true for both results, "timeout" gives a player flag of false with a
			// success of true, and any other word fails.
			isClosedByPlayer = text == "closed";

			return isClosedByPlayer || text == "timeout";
		}

		static bool TryRects( string text, out IReadOnlyList<NormalRect> boxes )
		{
			var parsed = new List<NormalRect>();
			// Assigned before any return, so a failed parse can leave boxes holding the rectangles
			// added so far.
			boxes = parsed;

			if (text.Length == 0)
				return true; // nothing on the page measured, which is a measurement, not an error.

			string[] fields = text.Split( ';' );

			// The count is checked before any field is parsed, so 65 fields fail without parsing a
			// number.
			if (fields.Length > MaxRects)
				return false;

			foreach (string field in fields)
			{
				string[] parts = field.Split( ',' );

				if (parts.Length != 4)
					return false;

				// x and y may be negative, but width and height may not.
				if (!TryFraction( parts[0], out double x )
					|| !TryFraction( parts[1], out double y )
					|| !TryFraction( parts[2], out double w )
					|| !TryFraction( parts[3], out double h )
					|| w < 0 || h < 0)
					return false;

				parsed.Add( new NormalRect( x, y, w, h ) );
			}

			return true;
		}

		/// <summary>
		/// NumberStyles.Float accepts signs and exponents. The IsFinite check rejects NaN and
		/// infinities.
		/// </summary>
		static bool TryFraction( string text, out double value ) =>
			double.TryParse( text, NumberStyles.Float, CultureInfo.InvariantCulture, out value )
			&& double.IsFinite( value );
	}
}
