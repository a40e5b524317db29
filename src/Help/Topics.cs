/*
 * Map ids of the help file's topics, passed to the help viewer with -mapid.
 */
namespace Valbevel.RalraVia.Help
{
    public static class Topics
    {
        /// <summary>
        /// The topic about the add-in.
        /// </summary>
        public const int Hlp_PlaginRevit = 1;
    }
}
