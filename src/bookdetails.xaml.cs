/*
 * Fills a book details window from a Book and a cover image, with two panels toggled by a pair of
 * buttons. The constructor copies each field into its text block, replacing empty strings or
 * absent values with a dash, and formats the size through GetBookSize. GetBookDetails builds the
 * same data as one block of labelled text instead. Each of the two click handlers shows one panel
 * and hides the other.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Zalrazo {
    /// <summary>
    /// Interaction logic for BookDetails.xaml
    /// </summary>
    public partial class BookDetails : Window {
        /// <summary>
        /// book must be non-null because its members are read directly without a check.
        /// </summary>
        public BookDetails(Book book, ImageSource image) {
            InitializeComponent();

            BookCoverImage.Source = image;

            BookTitle.Text = book.Title;

            // Null and empty descriptions both fall back to a fixed message; whitespace-only text
            // is shown as is.
            Description.Text = string.IsNullOrEmpty(book.Description) ? "Tidak ada deskripsi yang ditemukan" : book.Description;

            // These numeric fields are always shown, even when zero.
            BookIdText.Text = book.BookId.ToString();
            VersionText.Text = book.Version.ToString();
            // Writes SizeText itself rather than returning a value.
            GetBookSize(book);
            PagesText.Text = book.PageCount.ToString();
            // Each optional text field shows a dash when null or empty, so no row is left blank.
            PublisherText.Text = string.IsNullOrEmpty(book.Publisher) ? "-" : book.Publisher;
            AuthorText.Text = string.IsNullOrEmpty(book.Author) ? "-" : book.Author;
            LanguageText.Text = string.IsNullOrEmpty(book.Language) ? "-" : book.Language;
            IsbnText.Text = string.IsNullOrEmpty(book.Isbn) ? "-" : book.Isbn;
            // MMMM gives the current culture's full month name, and the day has no leading zero.
            ExpiryText.Text = book.ExpiryDate.HasValue ? book.ExpiryDate.Value.ToString("d MMMM yyyy") : "-";
            CategoryText.Text = string.IsNullOrEmpty(book.Category) ? "-" : book.Category;
        }

        /// <summary>
        /// Scales the kilobyte count by 1000 per step up to TB, then writes one decimal and the
        /// unit with no space between them. Example: 2500 gives 2.5MB; 1500000 becomes 1500 then
        /// 1.5, giving 1.5GB.
        /// </summary>
        private void GetBookSize(Book book) {
            // These defaults give 0.0KB when SizeInKB is null, zero or negative.
            double size = 0;
            string type = "KB";
            if (book.SizeInKB.HasValue && book.SizeInKB.Value > 0) {
                size = book.SizeInKB.Value;
                // The checks run in sequence rather than as else-if, so one value can climb
                // several units. The comparison is strict, so exactly 1000 stays 1000.0KB.
                if (size > 1000) {
                    size /= 1000;
                    type = "MB";
                }
                if (size > 1000) {
                    size /= 1000;
                    type = "GB";
                }
                // Because SizeInKB is an int, capped at 2147483647 KB, this step yields at most
                // about 2.1TB.
                if (size > 1000) {
                    size /= 1000;
                    type = "TB";
                }
            }
            // ToString uses the current culture, so the decimal separator may be a comma.
            SizeText.Text = size.ToString("0.0") + type;
        }

        /// <summary>
        /// Builds the same details as one labelled string, with each entry followed by a blank
        /// line. Optional text fields are skipped when null or empty, while BookId, Version and
        /// PageCount are always included.
        /// </summary>
        private string GetBookDetails(Book book) {
            // The text starts with a single line break before the first entry.
            string details = "" + Environment.NewLine;
            if (!string.IsNullOrEmpty(book.Description))
                details += book.Description + Environment.NewLine + Environment.NewLine;
            if (!string.IsNullOrEmpty(book.Author))
                details += "Pengarang: " + book.Author + Environment.NewLine + Environment.NewLine;
            if (!string.IsNullOrEmpty(book.Isbn))
                details += "ISBN: " + book.Isbn + Environment.NewLine + Environment.NewLine;
            // Uses a year-month-day pattern here, unlike the constructor's long month format.
            if (book.ExpiryDate.HasValue)
                details += "Kedaluwarsa: " + book.ExpiryDate.Value.ToString("yyyy-MM-dd") + Environment.NewLine + Environment.NewLine;
            if (!string.IsNullOrEmpty(book.Publisher))
                details += "Penerbit: " + book.Publisher + Environment.NewLine + Environment.NewLine;
            // Same scaling as GetBookSize, but only when a positive size exists and with a space
            // before the unit, so 2500 gives 2.5 MB.
            if (book.SizeInKB.HasValue && book.SizeInKB.Value > 0) {
                double size = book.SizeInKB.Value;
                string type = "KB";
                if (size > 1000) {
                    size /= 1000;
                    type = "MB";
                }
                if (size > 1000) {
                    size /= 1000;
                    type = "GB";
                }
                if (size > 1000) {
                    size /= 1000;
                    type = "TB";
                }
                details += "Ukuran: " + size.ToString("0.0") + " " + type + Environment.NewLine + Environment.NewLine;
            }
            if (!string.IsNullOrEmpty(book.Language))
                details += "Bahasa: " + book.Language + Environment.NewLine + Environment.NewLine;
            details += "Book ID: " + book.BookId + Environment.NewLine + Environment.NewLine;
            details += "Versi: " + book.Version + Environment.NewLine + Environment.NewLine;
            // The last entry has no trailing line breaks.
            details += "Banyak Halaman: " + book.PageCount;
            return details;
        }

        /// <summary>
        /// Disabling the button of the panel now shown makes the pair act like tabs; the other
        /// button is re-enabled to switch back.
        /// </summary>
        private void DescriptionButton_Click(object sender, RoutedEventArgs e) {
            DescriptionButton.IsEnabled = false;
            InfoButton.IsEnabled = true;
            DescriptionPanel.Visibility = Visibility.Visible;
            // Hidden, not Collapsed, keeps the panel's space in the layout.
            InfoPanel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Mirror of DescriptionButton_Click with the roles swapped.
        /// </summary>
        private void InfoButton_Click(object sender, RoutedEventArgs e) {
            InfoButton.IsEnabled = false;
            DescriptionButton.IsEnabled = true;
            InfoPanel.Visibility = Visibility.Visible;
            DescriptionPanel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Returns fixed placeholder text: ten paragraphs separated by blank lines, with no
        /// trailing line break.
        /// </summary>
        private string GetLoremIpsum() {
            StringBuilder sb = new StringBuilder(string.Empty);
            sb.Append("Lorem ipsum dolor sit amet, consectetur adipiscing elit. Praesent malesuada leo sem, sed ultrices odio efficitur ut. Duis nec cursus ipsum, eu tincidunt eros. Nam ultrices quam et tellus vehicula lacinia. Interdum et malesuada fames ac ante ipsum primis in faucibus. Donec faucibus diam sed pretium vestibulum. Fusce sit amet pulvinar magna, ac bibendum sem. Ut semper sodales tellus at imperdiet. Fusce pulvinar magna in dolor consectetur, ac mollis ipsum hendrerit. Nulla et sollicitudin sapien. Cras ultrices quam tellus, sit amet vulputate elit tincidunt non. Pellentesque id odio varius, rutrum ipsum sed, tincidunt metus. Cum sociis natoque penatibus et magnis dis parturient montes, nascetur ridiculus mus. Mauris eleifend ante eget faucibus tincidunt. Suspendisse mollis, felis sed ultrices porttitor, libero ligula pulvinar magna, sit amet commodo velit mauris vel tellus. Cras pretium venenatis nunc a luctus.");
            // Two line breaks after each paragraph leave an empty line between paragraphs.
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("Sed at suscipit purus. Pellentesque habitant morbi tristique senectus et netus et malesuada fames ac turpis egestas. Aliquam tempor ipsum vitae volutpat tempus. Duis ante felis, condimentum vel odio quis, fermentum dictum purus. Praesent bibendum nulla sed felis posuere, vitae condimentum dui dictum. Vestibulum ante ipsum primis in faucibus orci luctus et ultrices posuere cubilia Curae; Aenean vehicula ligula nec gravida sagittis. Maecenas eget luctus massa. Nunc vitae imperdiet est, vitae euismod sapien. Aenean congue vitae nisi nec molestie.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("Suspendisse ac tempus orci. Donec dictum lorem ac venenatis dignissim. Curabitur et auctor sem. Morbi et laoreet nulla. Morbi tristique, urna eu porta condimentum, tortor orci fringilla velit, et auctor tortor libero sed est. Phasellus a velit a magna tempus placerat vitae ut turpis. Duis eu luctus neque. Quisque a lorem placerat, dignissim justo et, accumsan ante. Pellentesque molestie ex at augue mattis condimentum. Aenean lobortis ac libero vel commodo. Praesent maximus tellus ex, vitae tincidunt sapien pharetra ac. Duis laoreet nisi non erat bibendum, a lobortis purus vehicula. Curabitur vitae varius ligula.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("Integer eget fringilla libero. Nulla sit amet mauris eu magna lobortis tempor. Vestibulum ante ipsum primis in faucibus orci luctus et ultrices posuere cubilia Curae; Donec vulputate nisi ipsum, non ullamcorper metus luctus nec. In tellus nulla, fringilla id tortor eget, dapibus finibus leo. Nam vel viverra arcu, sit amet fringilla diam. Donec et erat sed tortor euismod interdum. Integer vitae nulla diam. Fusce dictum lectus vel metus semper imperdiet. Fusce vel est eros. Proin ac viverra lectus, id fermentum felis.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("Duis pellentesque ultricies turpis vel blandit. Curabitur sollicitudin consequat feugiat. Vestibulum et eros convallis, scelerisque erat sit amet, accumsan justo. Suspendisse non semper ipsum, in finibus enim. Donec elementum turpis nisl, id aliquam nulla accumsan vel. Ut porttitor feugiat accumsan. Proin mi enim, fermentum at volutpat ac, egestas ut nisl. Praesent ac erat metus. Nam dignissim arcu orci, non congue enim consectetur eget. Nullam varius elit purus, sit amet ullamcorper ligula mattis quis. Curabitur bibendum sed elit vel egestas. Mauris ut libero fermentum, lacinia urna in, vestibulum ligula. Sed pulvinar lobortis lectus, ac pulvinar urna rhoncus et. Maecenas sit amet massa diam. Vestibulum pharetra venenatis ligula, non aliquet arcu tempor et.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("Aliquam dictum, sem eu lobortis dictum, elit neque tincidunt ex, in rhoncus diam dolor ut dolor. Suspendisse volutpat non nibh id convallis. Duis blandit magna ac ante pellentesque, quis commodo purus aliquet. Cras non ornare mi, at sollicitudin tortor. Morbi eget maximus leo. Vestibulum sodales congue nisl. Pellentesque lobortis augue suscipit, porttitor enim nec, scelerisque nisi. Class aptent taciti sociosqu ad litora torquent per conubia nostra, per inceptos himenaeos. Nam nec nulla arcu. Cras tristique non odio sed iaculis. Sed congue sodales ligula sed scelerisque. Integer bibendum fringilla consequat.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("Proin maximus egestas accumsan. Nam pretium diam ante, ac egestas ligula accumsan in. Quisque lorem urna, placerat sit amet risus sed, ultrices commodo enim. Etiam fringilla, augue ut consequat ultricies, elit erat consequat magna, eu lobortis nulla risus nec sapien. Vivamus nec felis blandit, facilisis sapien ac, fringilla justo. Donec sollicitudin ornare massa, ac cursus turpis semper vitae. Nam vehicula, dui quis ullamcorper efficitur, quam massa volutpat ligula, ut pellentesque tellus leo non nibh. Suspendisse quis eleifend mauris. Maecenas accumsan consequat lobortis. Aenean et tempus purus, id laoreet quam. Pellentesque tincidunt tempor nisi, sit amet laoreet ex tincidunt vel. Mauris vitae erat sagittis, consectetur arcu non, interdum ipsum. Duis venenatis feugiat purus eget aliquam. Etiam pharetra pulvinar dapibus. Nam consectetur quam condimentum neque ullamcorper iaculis.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("Nam feugiat lacinia congue. Nullam vitae lacus sodales, elementum nibh nec, ullamcorper nisi. Nullam rhoncus tortor diam, in rutrum eros accumsan non. Suspendisse egestas lacus quis cursus egestas. Etiam rhoncus, diam at finibus hendrerit, elit risus ultrices eros, sit amet ultrices tortor enim sed elit. Nunc tortor leo, scelerisque vel arcu in, mattis consectetur dolor. Vivamus a leo efficitur, facilisis augue et, ornare mi. Aenean molestie nisi vitae eros condimentum luctus sed ut nibh. Aliquam tincidunt ac velit sed pellentesque. Nullam non fringilla augue, eget tempus ante. Fusce metus nunc, vehicula vitae enim vel, euismod vestibulum leo. Nunc pulvinar, felis a placerat viverra, sapien enim tincidunt turpis, quis pharetra est nulla vel lectus. Praesent fermentum sollicitudin leo quis finibus. Mauris nec justo urna.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("Praesent mattis enim lorem, vel condimentum leo semper hendrerit. Duis sodales non enim sed tristique. Curabitur augue leo, sagittis congue ullamcorper et, pretium non eros. Curabitur rutrum, purus ac faucibus elementum, lorem ex rutrum dolor, at consectetur ligula sapien sed erat. Aliquam erat volutpat. Nulla facilisi. Aenean in posuere felis, ut interdum nisl. Nullam nec pretium nisl. Proin purus lorem, tincidunt in quam hendrerit, volutpat egestas lorem. Aliquam orci eros, egestas ac condimentum eu, elementum nec orci.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("Sed ullamcorper non est quis accumsan. In et ligula et lectus vehicula facilisis. Nunc non accumsan ante. Morbi tincidunt dapibus metus, a dapibus ligula sollicitudin at. Aliquam mattis ligula ligula, efficitur commodo dui sagittis quis. Aenean molestie tellus tincidunt nulla scelerisque dignissim. Cras iaculis eleifend placerat. Pellentesque sed arcu sollicitudin, commodo arcu ac, blandit justo. Sed consectetur, nisl ac efficitur convallis, est odio sodales nulla, eget condimentum nulla arcu eget leo. Fusce eget condimentum sapien, at sagittis arcu. Vivamus iaculis, turpis blandit lobortis dapibus, enim ligula mollis.");
            return sb.ToString();
        }
    }
}
