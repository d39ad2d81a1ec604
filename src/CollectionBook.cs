/*
 * Plain record linking a book id to a collection by id and name.
 */
namespace Zalrazo
{
    public class CollectionBook
    {
        public int CollectionBookId { get; set; }
        public int CollectionId { get; set; }
        public string CollectionName { get; set; }
        public int BookId { get; set; }
    }
}
