/*
 * Plain mutable record pairing a numeric Id with a string Name and Value.
 */
namespace Monitor.Common.Models
{
    public class ClientUserCustomProperties
    {
        public int Id {get; set; }
        public string Name {get; set;}
        public string Value {get; set;}
    }
}
