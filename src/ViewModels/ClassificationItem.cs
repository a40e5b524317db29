/*
 * Plain record for one row of the norm list: its code, text, nesting level and a numeric category
 * id that defaults to zero.
 */
namespace Valbevel.RalraVia.ViewModels
{
    public class ClassificationItem
    {
        public int CategoryId { get; set; }

        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;
       
        public uint Level { get; set; }
    }
}
