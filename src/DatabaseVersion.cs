/*
 * Maps a row holding a database version number, keyed by Id.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Zalrazo
{
    public class DatabaseVersion
    {
        public int Id { get; set; }
        public int Version { get; set; }
    }
}
