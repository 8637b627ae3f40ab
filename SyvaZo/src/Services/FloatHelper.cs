/*
 * Converts raw integer values from controller replies into floating-point or user-unit values.
 * ResolveFromCCC decodes a combined code to find the parameter's MessageData and hands it to
 * ResolveFloatingPoint, which reinterprets the raw bits as a double or a float when both the
 * parameter and the controller support it, and rejects NaN and infinity. ConvertReplyToFloatIfNeed
 * works on text replies: it takes the mnemonic from the query, looks up the parameter, optionally
 * divides by a user-unit factor, and sends ParamAbout and AllStat to their own handlers. Replies
 * it cannot interpret are returned unchanged.
 */
using System;
using System.Collections.Generic;
using SyvaZo.InternalServices;

namespace SyvaZo.Services
{
	/// <summary>
	/// Class to convert 64-bit integer to double or 32-bit integer to float.
	/// This is for parsing CAN reply, so the arguments are from CAN reply.
	/// </summary>
	public static class FloatHelper
	{
		/// <summary>
		/// Doubles win over floats: if the controller supports doubles, any floating-point
		/// parameter, float-typed ones included, is read as a 64-bit bit pattern.
		/// </summary>
		public static double ResolveFloatingPoint
			(MessageData md, long val, bool doubleSupported, bool floatSupport)
		{
			// No parameter description, for example a user program variable: the raw value is
			// returned as a number.
			if (md == null)
				return val;

			if (md.IsFloatingPoint && doubleSupported)
				return ValidateFinite
					(CommCommons.LongToDouble(val), md.Mnemonic);

			// Reached for float parameters only when doubles are unsupported; the value is cast to
			// int and its bits are read as a float.
			if (md.IsFloat && floatSupport)
				return ValidateFinite
					(CommCommons.IntToFloat((int) val), md.Mnemonic);

			return val;
		}

		/// <summary> Throws a <see cref="FormatException"/> in case of not a number 
		/// or infinity. </summary>
		private static T ValidateFinite<T>(T value, string mnemonic)
			where T : struct, IConvertible
		{
			// Converting to double lets one check cover float and double, since NaN and infinity
			// survive the widening.
			var dbl = value.ToDouble(null);
			if (double.IsNaN(dbl))
				throw new FormatException(
					"NaN encountered for parameter '"+mnemonic+"'");
			if (double.IsInfinity(dbl))
				throw new FormatException(
					"Infinity encountered for parameter '" + mnemonic + "'");

			return value;
		}

		/// <summary>
		/// Only the code part of the combined value is used; the axis and array index that ParseCCC
		/// also returns are ignored here.
		/// </summary>
		public static double ResolveFromCCC
			(int ccc, long rawVal, ControllerMessagesContainer dataContainer,
			bool doubleSupported, bool floatSupport)
		{
			if (ccc == 0) // axis 0, canCode 0 - means user program variable.
				return rawVal;

			int canCode;
			int axisIdx;
			int arrayIndex;
			CommCommons.ParseCCC(ccc, out canCode, out axisIdx, out arrayIndex);

			MessageData md;
			// An unknown code leaves md null, so ResolveFloatingPoint returns the raw value.
			dataContainer.CanCodeToData.TryGetValue(canCode, out md);
			return ResolveFloatingPoint(md, rawVal, doubleSupported, floatSupport);
		}

		#region Resolve controller reply (for SendReceive() )

		private static readonly char[] _EqChars = { '=', ','};

		internal static string ConvertReplyToFloatIfNeed
			(CommAPI api, string query, string reply,
			bool applyUserUnits, bool isEthernetASCII)
		{
			if (reply == "OK")
				return reply;

			// Number of leading query characters that StripMnemonic removes; a query shorter than
			// that can't hold a mnemonic.
			int chars2strip = isEthernetASCII ? 2 : 1;
			if (query.Length < chars2strip)
				return reply;

			// If the command has extra arguments, leave these for later,
			// cut off only the command name.
			int indexExtraArgs = query.IndexOfAny(_EqChars);
			// Only the first separator splits: "XParamAbout,17" leaves the command part
			// "XParamAbout" and extraArgs "17", and any later commas stay in extraArgs.
			string extraArgs = "";
			if (indexExtraArgs >= 0)
			{
				// Equal sign might be next to command name letters without space
				// Example: "global var = 4.0" or "global var=4.0"
				extraArgs = query.Remove(0, indexExtraArgs+1);
				query = query.Substring(0, indexExtraArgs);
			}

			string mnemonic = MsgTypeHelper.StripMnemonic(query, chars2strip);
			var msgData = api.MessagesContainer.GetDataFromMnemonic(mnemonic);
			if (msgData == null)
				return reply;

			double factor = 1.0;
			if (applyUserUnits)
			{
				// The first query character and the parameter's code select the user-unit axis;
				// with no match the factor stays 1.0.
				var uUnitAxis = api.MessagesContainer.TryGetUserUnitAxis(query[0], msgData.CANCode);
				if (uUnitAxis != null)
					factor = uUnitAxis.Factor;
			}

			// ParamAbout is an exception, because its MsgType is long - returns 4 values.
			if (mnemonic.Equals("ParamAbout", StringComparison.OrdinalIgnoreCase))
				return ResolveParamAbout(extraArgs, reply, factor, api.MessagesContainer,
										 api.IdentityContainer.Features_02.AllStat_64bit_Supported);

			// AllStat is an exception, because it might return values in user units
			// Check if the queried command AllStat, and ResolveRawReply in that case
			if (mnemonic.Equals("AllStat", StringComparison.OrdinalIgnoreCase))
				return new AllStatInterpreter(api).ResolveRawReply(query, extraArgs, reply);

			// Float replies are the integer form of the bits. A reply whose bits mean 10.0 with
			// factor 2.0 becomes "5", written in the current culture.
			int valInt;
			if (msgData.IsFloat && int.TryParse(reply, out valInt))
				return (CommCommons.IntToFloat(valInt)/factor).ToString();

			long valLong;
			if (msgData.IsDouble && long.TryParse(reply, out valLong))
				return (CommCommons.LongToDouble(valLong)/factor).ToString();

			if (factor != 1.0) // improve accuracy for ints that are in user units
			{
				int userInt;
				// Math.Round rounds halves to even, so reply 5 with factor 2.0 gives 2.5 and then
				// "2".
				if (msgData.IsInt && int.TryParse(reply, out userInt))
					return ((int) Math.Round(userInt/factor)).ToString();

				long userLong;
				if (msgData.IsLong && long.TryParse(reply, out userLong))
					return ((long) Math.Round(userLong/factor)).ToString();
			}

			// Unparsable replies and types not matched above come back as received.
			return reply;
		}

		/// <summary>
		/// queriedCanCode is the text after the query's separator; the reply is expected to be
		/// "type,min,max,default".
		/// </summary>
		private static string ResolveParamAbout
			(string queriedCanCode, string reply, double factor,
			ControllerMessagesContainer messagesContainer, bool doubleSupported)
		{
			int canCode;
			if (!int.TryParse(queriedCanCode, out canCode))
				return reply;

			MessageData msgData;
			if (!messagesContainer.CanCodeToData.TryGetValue(canCode, out msgData))
				return reply; // can code not found - user prog var, ignore it

			// Scaling joins the user-unit factor, so factor 2.0 with ScalingFact 0.5 divides by
			// 1.0.
			if (msgData.HasScaling)
				factor *= msgData.ScalingFact;

			string[] splitted = reply.Split(',');

			long type;
			long minVal;
			long maxVal;
			long defaultVal;
			// Replies with a type outside 0..2 or a non-numeric field are returned raw.
			if (splitted.Length < 4 ||
				!long.TryParse(splitted[0], out type) || type < 0 || type > 2 ||
				!long.TryParse(splitted[1], out minVal) ||
				!long.TryParse(splitted[2], out maxVal) ||
				!long.TryParse(splitted[3], out defaultVal))
			{
				return reply;
			}

			// The float flag is always true here, so float bit patterns are decoded whatever the
			// controller reports.
			double min = ResolveFloatingPoint(msgData, minVal, doubleSupported,    true);
			double max = ResolveFloatingPoint(msgData, maxVal, doubleSupported,    true);
			double def = ResolveFloatingPoint(msgData, defaultVal, doubleSupported, true);

			// Floating-point limits are divided without rounding; integer types are rounded back
			// to whole numbers below.
			if (msgData.IsFloatingPoint)
				return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},{3}", type, min/factor, max/factor, def/factor);
			
			if (msgData.IsInt)
				return string.Format("{0},{1},{2},{3}",
									type, (int)Math.Round(min/factor), 
									(int)Math.Round(max/factor),
									(int)Math.Round(def/factor));

			if (msgData.IsLong)
				return string.Format("{0},{1},{2},{3}",
									type, (long)Math.Round(min/factor), 
									(long)Math.Round(max/factor),
									(long)Math.Round(def/factor));

			return reply;
		}

		#endregion Resolve controller reply (for SendReceive() )
	}
}
