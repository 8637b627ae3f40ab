/*
 * Returns a new empty list of port names whatever getAll is.
 */
using System.Collections.Generic;

namespace SyvaZo.Services {

    public static class COMTools {

        public static List<string> GetFTDI_COMs(bool getAll = false) {
            return new List<string>();
        }
    }
}
