/*
 * Extension methods that read a List<int> by one-based position, returning a default value or null
 * instead of throwing when out of range.
 */
using System.Collections.Generic;

namespace SyvaZo.Services {
    static class IdentityHelper {
        public static int ItemAt(this List<int> list, int oneIdx, int defaultVal = -1) {
            if (oneIdx < 1 || oneIdx > list.Count) {
                return defaultVal;
            }

            return list[oneIdx - 1];
        }

        /// <summary>
        /// For example, with 5 items, oneIdx 2 and count 3 return items 2 to 4.
        /// </summary>
        public static int[] SubArray(this List<int> list, int oneIdx, int count) {
            if (oneIdx < 1 || (oneIdx - 1 + count) > list.Count) {
                return null;
            }

            return (list.GetRange(oneIdx - 1, count).ToArray());
        }
    }
}
