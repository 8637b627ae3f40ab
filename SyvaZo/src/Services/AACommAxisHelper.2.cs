/*
 * Converts between zero-based axis indices and axis letters counted from 'A'. For example, 0 gives
 * 'A', and 'c' or "c" gives 2. The string form reads only the first character.
 */
using System;

namespace SyvaZo.Services;

public static class AACommAxisHelper
{
    public const char PAxis = 'P';
    public const char AAxis = 'A';

    public static char ToAxis(this int axisIdx) => (char)((int)AAxis + axisIdx);
    public static string ToAxisStr(this int axisIdx) => ToAxis(axisIdx).ToString();

    public static byte ToAxisIdx(this char axis) => (byte)(char.ToUpper(axis) - AAxis);
    public static byte ToAxisIdx(this string axis) => ToAxisIdx(axis.ToUpper()[0]);
}
