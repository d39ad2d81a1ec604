/*
 * Plain record pairing a collection id with its name.
 */
using System.ComponentModel.DataAnnotations;

namespace Zalrazo
{
    public class Collection
    {
        public int CollectionId { get; set; }
        public string CollectionName { get; set; }
    }
}
