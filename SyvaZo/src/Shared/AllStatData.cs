/*
 * Holds one status snapshot for all twelve axes A to L, plus IsParsedOK. A default instance has
 * IsParsedOK false and every axis field zero.
 */

namespace SyvaZo.Shared
{
    public struct AllStatData
    {
        public bool IsParsedOK;

        public AllStatAxisData A;
        public AllStatAxisData B;
        public AllStatAxisData C;
        public AllStatAxisData D;
        public AllStatAxisData E;
        public AllStatAxisData F;
        public AllStatAxisData G;
        public AllStatAxisData H;
        public AllStatAxisData I;
        public AllStatAxisData J;
        public AllStatAxisData K;
        public AllStatAxisData L;
    }
}
