/*
 * Plain metadata record for one book, with auto-properties and no logic. The nullable members
 * ExpiryDate, CollectionSequence and SizeInKB may be absent. BookDetails shows a missing expiry as
 * a dash and a missing or non-positive SizeInKB as 0.0KB.
 */
using Newtonsoft.Json;
using System;

namespace Zalrazo {
    public class Book {
        public int BookId { get; set; }

        public string Title { get; set; }

        public string ImageUrl { get; set; }

        public string EbaTitle { get; set; }

        public string PreviewDir { get; set; }

        public DateTime CreateDate { get; set; }

        public DateTime UpdateDate { get; set; }

        public string Description { get; set; }

        public string Author { get; set; }
        
        public string Isbn { get; set; }
        
        public int Version { get; set; }

        public int PageCount { get; set; }

        public bool Bookmarked { get; set; }

        public bool Archived { get; set; }

        public DateTime? ExpiryDate { get; set; }

        public bool HasNewerVersionToDownload { get; set; }

        public bool IsHidden { get; set; }

        public string ChapterCollectionName { get; set; }

        public string Publisher { get; set; }

        public string Category { get; set; }

        public int? CollectionSequence { get; set; }
        
        /// <summary>
        /// Read as kilobytes and scaled by factors of 1000 for display, not 1024.
        /// </summary>
        public int? SizeInKB { get; set; }

        public string Language { get; set; }

        public string Samples { get; set; }
    }
}
