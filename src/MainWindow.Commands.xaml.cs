/*
 * Handles the main window's menu commands: opening embedded browser pages for activation and
 * feedback, toggling between production and development domain, site and database, refreshing the
 * shelf, and creating, renaming and deleting user collections. Collection edits go to the database
 * through a ZalrazoEntity context first. They are then mirrored into DictBooksList, followed by
 * UpdateCollectionList and, when the shown collection is affected, UpdateCurrentBooksList. Menu
 * handlers set _CurrentBooksListKey to choose the view before UpdateCurrentBooksList reads it. On
 * first render the window processes a command-line or protocol argument that can open a book at a
 * page, then warns about books expiring within seven days. Several steps share state through
 * Application.Current.Properties, such as IsActivation, EntityName, CurrentDomainUrl and Page.
 */
using CefSharp;
using CefSharp.WinForms;
using Zalrazo.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Zalrazo
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Opens a Browser window owned by this one and picks how to show it from the URL. Browse
		/// pages and the dashboard open modeless with IsActivation "0", and feedback pages open
		/// modally only when IsOnline is true. Every other URL counts as activation: it sets
		/// IsActivation "1" and subscribes to DataChanged, so a redeemed voucher reloads the shelf.
		/// </summary>
		private void InitializeChromium(string url = "about:blank", bool isDashboard = false)
		{
			// EndsWith checks the very end of the string, so "x/browse.html" matches but
			// "x/browse.html?a=1" does not and falls through to the other branches.
			bool isBrowse = url.EndsWith("browse.html");

			Browser ChildWindow = new Browser(url, cookie);
			ChildWindow.Owner = this;

			if (isBrowse || isDashboard)
			{
				Application.Current.Properties["IsActivation"] = "0";
				// Show returns at once, so these pages stay open alongside the main window.
				ChildWindow.Show();
			}
			else if (url.Contains("func=feedback"))
			{
				if (IsOnline())
					ChildWindow.ShowDialog();
				else
					MessageBox.Show("No Internet connection is detected. Please try again later.");
			}
			else
			{
				Application.Current.Properties["IsActivation"] = "1";
				// Subscribed before ShowDialog because ShowDialog blocks until the window closes;
				// any DataChanged raised while it is open reaches Browser_DataChanged.
				ChildWindow.DataChanged += Browser_DataChanged;
				ChildWindow.ShowDialog();
			}
		}

		/// <summary>
		/// Reloads without wiping (isSwitch false), with no JSON and isRedeem true, then refreshes
		/// the dashboard button's visibility.
		/// </summary>
		private void Browser_DataChanged(object sender, EventArgs e)
		{
			Zalrazo.Utilities.Log.Instance.Info("A voucher is redeemed successfully.");
			ReloadWindow(false, "", true);
			SetDashboardButtonVisibility();
		}

		/// <summary>
		/// Rebuilds the shelf. With isSwitch true, the cached title folder and the other database's
		/// books are wiped first. InitializeData then loads with json and isRedeem, the book and
		/// collection lists are rebuilt, and both shelf views are laid out again.
		/// </summary>
		private void ReloadWindow(bool isSwitch, string json = "", bool isRedeem = false)
		{
			if (isSwitch)
			{
				WipePreviousData();
			}

			InitializeData(json, isRedeem);

			try
			{
				// The lists are emptied only when no download jobs are pending; while downloads
				// are pending the existing lists are kept and InitializeMyBooks runs on top of
				// them.
				if (_downloadJobs.Count == 0)
				{
					MyBooksList.Clear();
					AllBooksList.Clear();
					DictBooksList.Clear();
					CurrentBooksList.Clear();
					if (FilteredCurrentBooksList != null)
						FilteredCurrentBooksList.Clear();
					DictBooksWithChaptersList.Clear();
					CollectionsList.Clear();
				}

				InitializeMyBooks();
				InitializeCollections();
				UpdateCollectionList();

				BookShelfGridView.UpdateLayout();
				BookShelfListView.UpdateLayout();
			}
			catch (Exception)
			{
				// If any step above throws, the same clear-and-rebuild sequence is repeated
				// through Dispatcher.Invoke, which runs it on the thread that owns the window and
				// its bound collections; an exception thrown there is not caught by this method.
				this.Dispatcher.Invoke(() =>
				{
					if (_downloadJobs.Count == 0)
					{
						MyBooksList.Clear();
						AllBooksList.Clear();
						DictBooksList.Clear();
						CurrentBooksList.Clear();
						if (FilteredCurrentBooksList != null)
						{
							FilteredCurrentBooksList.Clear();
						}
						DictBooksWithChaptersList.Clear();
						CollectionsList.Clear();
					}

					InitializeMyBooks();
					InitializeCollections();
					UpdateCollectionList();

					BookShelfGridView.UpdateLayout();
					BookShelfListView.UpdateLayout();
				});
			}
		}

		/// <summary>
		/// Deletes the cached title folder under AppData\appFolderName\siteName\ebatitle and
		/// recreates it empty, then removes all Books rows from the database opposite to the one
		/// Config names. Example: if Config returns "ZalrazoEntity", the books are removed through
		/// "ZalrazoDevEntity". Any failure is logged and swallowed, so the reload continues with
		/// whatever remains.
		/// </summary>
		private void WipePreviousData()
		{
			Zalrazo.Utilities.Log.Instance.Info("Begin wiping previous data.");

			try
			{
				string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + appFolderName + @"\" + siteName + @"\ebatitle";
				if (System.IO.Directory.Exists(path))
				{
					// The folder is recreated only if it existed before; a missing folder stays
					// missing.
					System.IO.Directory.Delete(path, true);
					System.IO.Directory.CreateDirectory(path);
				}

				string oldEntityName = Zalrazo.Utilities.Config.GetValue("EntityName");
				string newEntityName = (oldEntityName == "ZalrazoEntity") ? "ZalrazoDevEntity" : "ZalrazoEntity";
				using (var context = new ZalrazoEntity(newEntityName))
				{
					// RemoveRange over context.Books loads the rows and marks each for deletion;
					// SaveChanges then issues the deletes.
					context.Books.RemoveRange(context.Books);
					context.SaveChanges();
				}

				Zalrazo.Utilities.Log.Instance.Info("Previous data was wiped successfully.");
			}
			catch (Exception ex)
			{
				Zalrazo.Utilities.Log.Instance.Error(ex, "Exception at WipePreviousData() of MainWindows.xaml.cs.");
			}
		}

		private void ActivateButton_Click(object sender, RoutedEventArgs e)
		{
			Zalrazo.Utilities.Log.Instance.Info("Activate books menu button is clicked.");
			HideLmsDashboard();

			// When offline, only a message is shown and no page is opened.
			if (!IsOnline())
			{
				MessageBox.Show("Diperlukan Koneksi Internet");
			}
			else
			{
				string url = domainUrl + "/cos/o.x?c=/" + siteName + "/ebook&func=assets";

				// Probes the assets URL up to twice with the shared client. The first empty or
				// "Access Denied" response runs Login and SendRuaRequest on the window's thread
				// and ends the loop; when both probes succeed, nothing else happens. The
				// activation page opens afterwards in either case.
				for (int i = 0; i < 2; i++)
				{
					string responseString = Zalrazo.Utilities.Web.Get(client, url);

					if (String.IsNullOrEmpty(responseString) || responseString.Contains("Access Denied"))
					{
						this.Dispatcher.Invoke(() =>
						{
							Login();
							SendRuaRequest();
						});
						break;
					}

				}
				
				Zalrazo.Utilities.Log.Instance.Info("Opening book activation page at: " + url);
				// A URL that is neither a browse page nor feedback, passed with false, takes
				// InitializeChromium's activation branch, so a redeemed voucher triggers
				// Browser_DataChanged.
				InitializeChromium(url, false);
			}
		}

		/// <summary>
		/// Probes the same URL as ActivateButton_Click exactly two times and logs each response.
		/// There is no break, so each failed probe triggers its own Login and SendRuaRequest.
		/// </summary>
		private void CheckSession()
		{
			string url = domainUrl + "/cos/o.x?c=/" + siteName + "/ebook&func=assets";
			for (int i = 0; i < 2; i++)
			{
				string responseString = Zalrazo.Utilities.Web.Get(client, url);
				Zalrazo.Utilities.Log.Instance.Info("Response from activate book page:" + Environment.NewLine + responseString);

				if (String.IsNullOrEmpty(responseString) || responseString.Contains("Access Denied"))
				{
					this.Dispatcher.Invoke(() =>
					{
						Login();
						SendRuaRequest();
					});
				}
			}
		}

		private void AboutButton_Click(object sender, RoutedEventArgs e)
		{
			HideLmsDashboard();

			About about = new About();
			about.Owner = this;
			// About_DataChanged runs whenever About raises DataChanged, which can be while the
			// dialog is still modal.
			about.DataChanged += About_DataChanged;
			about.ShowDialog();
		}

		/// <summary>
		/// The domain is toggled first because its return value is the loading message that marks
		/// this reload as a switch. Site name and database are toggled before the reload so that it
		/// runs with the new values.
		/// </summary>
		private void About_DataChanged(object sender, EventArgs e)
		{
			//Toggler Dev-Prod
			string loadingMessage = ToggleDomainUrl();
			ToggleSiteName();
			ToggleDatabase();
			ReloadWindowInBackground(loadingMessage);
		}

		/// <summary>
		/// Swaps siteName between the SiteName and DevSiteName config values. A name that matches
		/// neither is left unchanged but is still published to CurrentSiteName.
		/// </summary>
		private void ToggleSiteName()
		{
			string newSiteName = Zalrazo.Utilities.Config.GetValue("DevSiteName");
			string previousSiteName = Zalrazo.Utilities.Config.GetValue("SiteName");

			if (this.siteName == previousSiteName)
				this.siteName = newSiteName;
			else if (this.siteName == newSiteName)
				this.siteName = previousSiteName;

			Application.Current.Properties["CurrentSiteName"] = this.siteName;
		}

		/// <summary>
		/// Runs bgSwitchMode_DoWork on a worker thread with isSwitch as its argument and shows a
		/// modal SwitchingForm meanwhile. isSwitch is false only for the exact refresh message
		/// "Loading... Please wait". The two switching messages give true, and so does the null
		/// message ToggleDomainUrl returns when it matched neither URL.
		/// </summary>
		private void ReloadWindowInBackground(string loadingMessage)
		{
			Zalrazo.Utilities.Log.Instance.Info("Begin reloading book shelf.");
			bool isSwitch = loadingMessage != "Loading... Please wait";

			using (BackgroundWorker bw = new BackgroundWorker())
			{
				bw.DoWork += new DoWorkEventHandler(bgSwitchMode_DoWork);
				bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgSwitchMode_RunWorkerCompleted);
				bw.RunWorkerAsync(isSwitch);

				_switchingForm = new SwitchingForm(loadingMessage);
				_switchingForm.Owner = this;
				// ShowDialog blocks until the form is closed, so the using block, and with it
				// disposal of the worker, waits for that.
				_switchingForm.ShowDialog();
			}
		}

		/// <summary>
		/// Reads EntityName from Config and writes the other entity name to
		/// Application.Current.Properties["EntityName"]. The user-settings bit is set to "1" for
		/// the development entity and "0" for production. An unknown name changes nothing.
		/// </summary>
		private static void ToggleDatabase()
		{
			string entityName = Zalrazo.Utilities.Config.GetValue("EntityName");
			switch (entityName)
			{
				case "ZalrazoEntity":
					Application.Current.Properties["EntityName"] = "ZalrazoDevEntity";
					UserSettingsManager.SetBit("1");
					break;
				case "ZalrazoDevEntity":
					Application.Current.Properties["EntityName"] = "ZalrazoEntity";
					UserSettingsManager.SetBit("0");
					break;
			}
		}

		/// <summary>
		/// Swaps domainUrl between the DomainUrl and DevDomainUrl config values and returns the
		/// matching loading message. If domainUrl equals neither, it is kept and null is returned,
		/// but CurrentDomainUrl is still written.
		/// </summary>
		private string ToggleDomainUrl()
		{
			string loadingMessage = null;
			string prodUrl = Zalrazo.Utilities.Config.GetValue("DomainUrl");
			string devUrl = Zalrazo.Utilities.Config.GetValue("DevDomainUrl");
			if (this.domainUrl == prodUrl)
			{
				this.domainUrl = devUrl;
				loadingMessage = "Switching to development mode.";
				Zalrazo.Utilities.Log.Instance.Info("Begin switching to Development Mode.");
			}
			else if (this.domainUrl == devUrl)
			{
				this.domainUrl = prodUrl;
				loadingMessage = "Switching to production mode.";
				Zalrazo.Utilities.Log.Instance.Info("Begin switching to Production Mode.");
			}

			Application.Current.Properties["CurrentDomainUrl"] = this.domainUrl;

			return loadingMessage;
		}

		private void AboutButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{

		}

		private void ManageBooksButton_Click(object sender, RoutedEventArgs e)
		{
			Zalrazo.Utilities.Log.Instance.Info("Manage books button is clicked.");
			HideLmsDashboard();

			ManageBooks2 manageBooks = new ManageBooks2();
			manageBooks.Owner = this;
			manageBooks.DataChanged += ManageBooks2_DataChanged;
			manageBooks.ShowDialog();
		}

		/// <summary>
		/// The handler expects sender to be the affected ArchivedBookObject. Books split into
		/// chapters are toggled by Title through ToggleArchiveForBookWithChapters, others by BookId
		/// through ToggleArchive; both calls pass false.
		/// </summary>
		private void ManageBooks2_DataChanged(object sender, EventArgs e)
		{
			var archive = sender as ArchivedBookObject;
			if (archive.IsBookWithChapters)
			{
				ToggleArchiveForBookWithChapters(archive.Title, false, null);
			}
			else
			{
				ToggleArchive(archive.BookId, false, archive.IsChapter, archive);
			}
		}

		private void RegisterLicenseButton_Click(object sender, RoutedEventArgs e)
		{
			Zalrazo.Utilities.Log.Instance.Info("Register license or book expiry list button is clicked.");
			HideLmsDashboard();

			RegisterLicense registerWindow = new RegisterLicense();
			registerWindow.Owner = this;
			registerWindow.ShowDialog();
		}

		private void SearchBox_KeyUp(object sender, KeyEventArgs e)
		{
			// Re-filters the current list on every key release, including navigation keys.
			UpdateCurrentBooksList(false);
		}

		private void MyBooksMenu_Click(object sender, RoutedEventArgs e)
		{
			Zalrazo.Utilities.Log.Instance.Info("My books menu is clicked.");
			var myBooksMenu = sender as MenuItem;
			HighlightSelectedMenuItem(myBooksMenu);

			// _CurrentBooksListKey selects the list UpdateCurrentBooksList shows, so it must be
			// set before that call.
			_CurrentBooksListKey = _MyBooksListKey;
			UpdateCurrentBooksList(false);
		}

		private void AllBooksMenu_Click(object sender, RoutedEventArgs e)
		{
			Zalrazo.Utilities.Log.Instance.Info("All books menu is clicked.");
			var allBooksMenu = sender as MenuItem;
			HighlightSelectedMenuItem(allBooksMenu);

			_CurrentBooksListKey = _AllBooksListKey;
			UpdateCurrentBooksList(false);
		}

		/// <summary>
		/// Marks the selection. Each collection entry gets TextColor "#FFCC00" when its name
		/// matches collectionName and "#FFFFFF" otherwise. The All books header and the previously
		/// highlighted header are then reset to white. With a collection name the method stops
		/// there, so _highlightedMenuItem keeps its old value. Without one, menuItem's header turns
		/// "#FFCC00" and becomes _highlightedMenuItem.
		/// </summary>
		private void HighlightSelectedMenuItem(MenuItem menuItem, string collectionName = "")
		{
			bool hasCollectionName = !String.IsNullOrEmpty(collectionName);

			foreach (CollectionDisplay display in CollectionsItemsControl.Items)
			{
				if (hasCollectionName && display.CollectionName == collectionName)
				{
					display.TextColor = "#FFCC00";
				}
				else if (display.TextColor != "#FFFFFF")
					display.TextColor = "#FFFFFF";
			}

			//Unselect 'All books' menu and the menu highlighted before
			(AllBooksMenu.Header as TextBlock).Foreground = new SolidColorBrush(Colors.White);
			if (_highlightedMenuItem != null)
				(_highlightedMenuItem.Header as TextBlock).Foreground = new SolidColorBrush(Colors.White);

			if (hasCollectionName) return;

			//Change header color
			var color = (Color)ColorConverter.ConvertFromString("#FFCC00");
			(menuItem.Header as TextBlock).Foreground = new SolidColorBrush(color);
			_highlightedMenuItem = menuItem;
		}

		/// <summary>
		/// Shows the hidden NewCollectionTextBox filled with a free default name and selects all of
		/// it, so typing replaces it. Pressing Return creates the collection; losing focus clears
		/// and hides the box instead.
		/// </summary>
		private void AddCollection_Click(object sender, RoutedEventArgs e)
		{
			Zalrazo.Utilities.Log.Instance.Info("Add new user created collection button is clicked.");
			this.NewCollectionTextBox.Text = GetDefaultCollectionName();
			this.NewCollectionTextBox.SelectionStart = 0;
			this.NewCollectionTextBox.SelectionLength = NewCollectionTextBox.Text.Length;
			this.NewCollectionTextBox.Visibility = Visibility.Visible;
			this.NewCollectionTextBox.Focus();
		}

		/// <summary>
		/// Returns "Koleksi baru" if that key is free in DictBooksList, otherwise the first free
		/// name of the form "Koleksi baru N" with N counting from 0. Example: with "Koleksi baru"
		/// and "Koleksi baru 0" taken, ctr gives 0 (taken) then 1, so the result is "Koleksi baru
		/// 1".
		/// </summary>
		private string GetDefaultCollectionName()
		{
			string defaultNewCollection = "Koleksi baru";
			if (!DictBooksList.ContainsKey(defaultNewCollection))
				return defaultNewCollection;
			else
			{
				int ctr = 0;
				string defaultNewCollectionWithSpace = defaultNewCollection + " ";
				string newCollectionName = "";
				while (true)
				{
					newCollectionName = defaultNewCollectionWithSpace + (ctr++);
					if (!DictBooksList.ContainsKey(newCollectionName))
						break;
				}

				return newCollectionName;
			}
		}

		private void CollectionMenuItem_Click(object sender, RoutedEventArgs e)
		{
			var collectionMenu = sender as MenuItem;
			var collectionName = collectionMenu.Header as TextBlock;
			string collectionNameString = collectionName.Text;
			Zalrazo.Utilities.Log.Instance.Info("User created collection is clicked. Collection name: " + collectionNameString);
			HighlightSelectedMenuItem(collectionMenu, collectionNameString);

			// The header text serves as the view key, so a collection's menu text and its
			// DictBooksList key must match.
			_CurrentBooksListKey = collectionName.Text;
			UpdateCurrentBooksList(false);
		}

		private void NewCollectionTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return) return;

			var textBox = sender as TextBox;
			CreateNewBookCollection(textBox);
		}

		/// <summary>
		/// The visibility guard stops a second creation once the box has collapsed, and empty text
		/// falls back to a default name. A name already in DictBooksList shows a message and keeps
		/// the box for editing. A new name is saved as a Collection row first, then added to
		/// DictBooksList with an empty list, and the menu is rebuilt.
		/// </summary>
		private void CreateNewBookCollection(TextBox textbox)
		{
			if (textbox.Visibility != Visibility.Visible) return;

			if (String.IsNullOrEmpty(textbox.Text))
			{
				textbox.Text = GetDefaultCollectionName();
			}

			string newCollectionName = textbox.Text;
			if (this.DictBooksList.ContainsKey(newCollectionName))
			{
				MessageBox.Show("Nama \"" + newCollectionName + "\" telah digunakan oleh koleksi lain. Silakan memasukkan nama yang berbeda.");
				textbox.Focus();
			}
			else
			{
				Zalrazo.Utilities.Log.Instance.Info("Begin creating a new user created collection named: " + newCollectionName);

				string entityName = Zalrazo.Utilities.Config.GetValue("EntityName");
				using (var context = new ZalrazoEntity(entityName))
				{
					Collection collection = new Collection { CollectionName = newCollectionName };
					context.Collections.Add(collection);
					context.SaveChanges();
				}

				this.DictBooksList.Add(newCollectionName, new ObservableCollection<BookInfoObject>());
				UpdateCollectionList();

				textbox.Visibility = Visibility.Collapsed;
				Zalrazo.Utilities.Log.Instance.Info(newCollectionName + " is created successfully.");
			}
		}

		/// <summary>
		/// Leaving the box cancels creation: the text is cleared and the box hidden, so a later
		/// CreateNewBookCollection call finds it collapsed and returns.
		/// </summary>
		private void NewCollectionTextBox_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			var textbox = sender as TextBox;
			textbox.Text = String.Empty;
			textbox.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// The name comes from the menu item the context menu was opened on (PlacementTarget), and
		/// answering No cancels. The CollectionBooks rows and the Collection row are removed in one
		/// SaveChanges. A name not found in the database is skipped there but still removed from
		/// DictBooksList.
		/// </summary>
		private void DeleteCollectionMenuItem_Click(object sender, RoutedEventArgs e)
		{
			Zalrazo.Utilities.Log.Instance.Info("Delete a user created collection menu is clicked.");
			var deleteCollectionMenu = sender as MenuItem;
			var contextMenu = deleteCollectionMenu.Parent as ContextMenu;
			var collectionMenuItem = contextMenu.PlacementTarget as MenuItem;
			var collectionName = collectionMenuItem.Header as TextBlock;

			string collectionNameString = collectionName.Text;

			MessageBoxResult dialogResult = MessageBox.Show("Anda yakin untuk menghapus koleksi ini?" + Environment.NewLine + Environment.NewLine + collectionNameString, "Hapus Koleksi", MessageBoxButton.YesNo);
			if (dialogResult == MessageBoxResult.No) return;

			Zalrazo.Utilities.Log.Instance.Info("Begin deleting user created collection named: " + collectionNameString);

			string entityName = Zalrazo.Utilities.Config.GetValue("EntityName");
			using (var context = new ZalrazoEntity(entityName))
			{
				Collection collection = context.Collections.Where(c => c.CollectionName == collectionNameString).FirstOrDefault();
				if (collection != null)
				{
					var books = context.CollectionBooks.Where(b => b.CollectionId == collection.CollectionId);
					context.CollectionBooks.RemoveRange(books);
					context.Collections.Remove(collection);

					context.SaveChanges();
				}
			}

			DictBooksList.Remove(collectionNameString);
			// If the deleted collection was on screen, the view falls back to All books before the
			// menu is rebuilt.
			if (_CurrentBooksListKey == collectionNameString)
			{
				_CurrentBooksListKey = _AllBooksListKey;
				UpdateCurrentBooksList(false);
			}
			UpdateCollectionList();

			Zalrazo.Utilities.Log.Instance.Info(collectionNameString + " is deleted successfully.");
		}

		private void RenameCollectionMenuItem_Click(object sender, RoutedEventArgs e)
		{
			Zalrazo.Utilities.Log.Instance.Info("Rename a user created collection menu is clicked.");
			var renameCollectionMenu = sender as MenuItem;
			var contextMenu = renameCollectionMenu.Parent as ContextMenu;
			var collectionMenuItem = contextMenu.PlacementTarget as MenuItem;
			var collectionName = collectionMenuItem.Header as TextBlock;
			// The old name is kept in NewCollectionTextBox.Text because RenameBookCollection reads
			// it back from there to know what to rename. SelectionLength takes
			// NewCollectionTextBox's length, which is equal here since both boxes hold the same
			// name.
			var name = collectionName.Text;
			NewCollectionTextBox.Text = name;
			RenameCollectionTextBox.Text = name;
			RenameCollectionTextBox.SelectionStart = 0;
			RenameCollectionTextBox.SelectionLength = NewCollectionTextBox.Text.Length;
			RenameCollectionTextBox.Visibility = Visibility.Visible;
			RenameCollectionTextBox.Focus();
		}

		private void RenameCollectionTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			var textbox = sender as TextBox;
			RenameBookCollection(textbox);
		}

		/// <summary>
		/// Commits on Return or on losing focus; after a successful Return the box is collapsed, so
		/// the visibility guard turns the later focus-loss call into a no-op. An empty entry
		/// restores the old name, and an unchanged name just hides the box.
		/// </summary>
		private void RenameBookCollection(TextBox textbox)
		{
			if (textbox.Visibility != Visibility.Visible) return;

			string oldCollectionName = NewCollectionTextBox.Text;
			if (String.IsNullOrEmpty(textbox.Text))
			{
				textbox.Text = oldCollectionName;
			}

			string newCollectionName = textbox.Text;
			if (newCollectionName == oldCollectionName)
			{
				textbox.Visibility = Visibility.Collapsed;
				return;
			}

			ObservableCollection<BookInfoObject> list;
			using (var context = new ZalrazoEntity(Zalrazo.Utilities.Config.GetValue("EntityName")))
			{
				// Duplicates are checked against the database's Collection names, not against
				// DictBooksList.
				var sameNameCollections = context.Collections.Where(c => c.CollectionName == newCollectionName).ToList();
				if (sameNameCollections.Any())
				{
					textbox.Visibility = Visibility.Collapsed;
					MessageBox.Show("Nama ini telah digunakan oleh koleksi lain. Silakan memasukkan nama yang berbeda.");
					textbox.Focus();
					return;
				}

				Zalrazo.Utilities.Log.Instance.Info("Begin renaming user created collection. Original name = " + oldCollectionName + ", new name = " + newCollectionName);
				Collection collection = context.Collections.Where(c => c.CollectionName == oldCollectionName).FirstOrDefault();
				if (collection != null)
				{
					// The Collection row is renamed and saved first. The raw SQL then renames the
					// matching CollectionBooks rows, and EF passes {0} and {1} to it as SQL
					// parameters.
					collection.CollectionName = newCollectionName;
					context.Entry(collection).State = EntityState.Modified;
					context.SaveChanges();

					//This Collection name is stored in CollectionBooks separately and no other columns are linked.
					//Therefore cannot use cascade update here. Have to write a manual custom command.
					string sql = "UPDATE CollectionBooks SET CollectionName = {0} WHERE CollectionName = {1}";
					context.Database.ExecuteSqlCommand(sql, newCollectionName, oldCollectionName);
				}
			}

			// The same ObservableCollection moves to the new key, so its books stay attached
			// without a reload. The dictionary is rekeyed even when no row with the old name was
			// found.
			list = DictBooksList[oldCollectionName];
			DictBooksList.Remove(oldCollectionName);
			DictBooksList.Add(newCollectionName, list);
			UpdateCollectionList();
			if (_CurrentBooksListKey == oldCollectionName)
			{
				_CurrentBooksListKey = newCollectionName;
				UpdateCurrentBooksList(false);
			}
			textbox.Visibility = Visibility.Collapsed;

			Zalrazo.Utilities.Log.Instance.Info(oldCollectionName + " is renamed to " + newCollectionName + " successfully.");
		}

		private void RenameCollectionTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return) return;

			var textbox = sender as TextBox;
			RenameBookCollection(textbox);
		}

		private void RefreshMenu_Click(object sender, RoutedEventArgs e)
		{
			Zalrazo.Utilities.Log.Instance.Info("Refresh manu item is clicked.");
			// SynchIcon.IsEnabled serves as a busy flag, and a click while it is true is ignored.
			// The refresh message makes ReloadWindowInBackground run without wiping.
			if (SynchIcon.IsEnabled) return;

			SynchIcon.IsEnabled = true;
			ReloadWindowInBackground("Loading... Please wait");
		}

		private void Window_ContentRendered(object sender, EventArgs e)
		{
			// On first render the window processes any launch argument, publishes itself as
			// MainWindow, updates the network status and then checks expiries, which may show
			// modal dialogs.
			this.Focus();

			CheckApplicationArguments("");
			Application.Current.Properties["MainWindow"] = this;
			UpdateNetworkStatus(false);
			CheckBookExpiry();

		}

		public void CheckApplicationArguments(string argument = "")
		{
			if (String.IsNullOrEmpty(argument))
			{
				string[] args = Environment.GetCommandLineArgs();
				if (args.Length > 1)
					argument = args[1];
				else
					return;
			}

			try
			{
				Zalrazo.Utilities.Log.Instance.Info("Found new application argument = " + argument);
				Uri uri = new Uri(argument);
				if (uri.Scheme != "psereader") return;
				Zalrazo.Utilities.Log.Instance.Info("Begin processing application arguments = " + uri.AbsoluteUri);

				string query = uri.Query.Replace("?", "");
				string[] queryStrings = query.Split('&');
				Dictionary<string, string> dicQueryStrings = new Dictionary<string, string>();
				foreach (string qs in queryStrings)
				{
					string[] nameAndValue = qs.Split('=');
					dicQueryStrings.Add(nameAndValue[0], nameAndValue[1]);
				}

				if (!dicQueryStrings.ContainsKey("tid")) return;

				int bookId = Convert.ToInt32(dicQueryStrings["tid"]);
				int page = 1;
				if (dicQueryStrings.ContainsKey("page"))
					page = Convert.ToInt32(dicQueryStrings["page"]);


				// With a book window open, the same book (matched against Config's BookId) jumps
				// to the page by rewriting the URL fragment, while a different book closes that
				// window and continues below. Example: "x.html#_pg_pg-3" with page 10 becomes
				// "x.html#_pg_pg-10"; a URL without the marker just gets "#_pg_pg-10" appended.
				if (Application.Current.Properties["CurrentBrowser"] != null)
				{
					int currentBookId = Convert.ToInt32(Zalrazo.Utilities.Config.GetValue("BookId"));
					Browser currentBrowser = Application.Current.Properties["CurrentBrowser"] as Browser;
					if (bookId == currentBookId)
					{
						Application.Current.Properties["Page"] = page.ToString();
						ChromiumWebBrowser browser = currentBrowser.browser;
						string currentUrl = browser.GetMainFrame().Url;
						string[] currentUrlParts = currentUrl.Split(new string[] { "#_pg_pg-" }, StringSplitOptions.None);
						string destinationUrl = currentUrlParts[0] + "#_pg_pg-" + page;
						browser.GetMainFrame().LoadUrl(destinationUrl);
						browser.GetMainFrame().LoadUrl(destinationUrl);
						return;
					}
					else
					{
						Zalrazo.Utilities.Log.Instance.Info("Closing currently viewing book and trying to open the right book id = " + bookId);
						currentBrowser.Close();
					}
				}


				// A book missing from the database, or one whose ExpiryDate is today or earlier,
				// is refused with a message. Otherwise Page is stored in application properties
				// and chapter books open their chapter collection. If the book is not in the
				// current view, the view switches to All books before ReadOrDownloadBookWithBookId
				// opens or downloads it.
				using (var context = new ZalrazoEntity(Zalrazo.Utilities.Config.GetValue("EntityName")))
				{
					var book = context.Books.Where(b => b.BookId == bookId).FirstOrDefault();
					if (book == null)
					{
						MessageBox.Show("Buku tidak ditemukan. Anda perlu melakukan aktivasi buku (ID: " + bookId + ").");
						return;
					}
					else if (book.ExpiryDate != null && book.ExpiryDate.Value.CompareTo(DateTime.Today) <= 0)
					{
						MessageBox.Show("Tidak bisa membuka buku (ID: " + bookId + ") yang telah kedaluwarsa.");
						return;
					}

					Application.Current.Properties["Page"] = page.ToString();
					if (!String.IsNullOrEmpty(book.ChapterCollectionName))
						OpenChapters(book.ChapterCollectionName);

					if (GetBookObjectById(bookId) == null)
					{
						HighlightSelectedMenuItem(AllBooksMenu);

						_CurrentBooksListKey = _AllBooksListKey;
						UpdateCurrentBooksList(false);
					}

					ReadOrDownloadBookWithBookId(bookId, false);
				}
				Zalrazo.Utilities.Log.Instance.Info("Processed application arguments successfully.");
			}
			catch (Exception ex)
			{
				Zalrazo.Utilities.Log.Instance.Error(ex, "Exception at CheckApplicationArguments() of MainWindows.xaml.cs. args[1] = " + argument);
			}
		}

		/// <summary>
		/// Lists, sorted by title, the books other than the OlfBookId book that expire in 1 to 7
		/// days, all in one BookExpiryMessageBox. The OlfBookId book gets its own PodsExpiryMessage
		/// with its days left, and its OnExtend opens the activation page. Example: an ExpiryDate
		/// three days ahead gives remainingDays 3 and is listed, while one due today gives 0 and is
		/// skipped. Errors are only logged.
		/// </summary>
		public void CheckBookExpiry()
		{
			Zalrazo.Utilities.Log.Instance.Info("Begin checking for books' expiry.");

			try
			{
				using (var context = new ZalrazoEntity(Zalrazo.Utilities.Config.GetValue("EntityName")))
				{
					DateTime nowDate = DateTime.Today;
					string soonToBeExpiredBooks = "";
					// ToList materializes the rows first, so the OrderBy below sorts in memory.
					var myBooksList = context.Books.Where(b => b.BookId != UserSettingsManager.OlfBookId).ToList();
					foreach (var book in myBooksList.OrderBy(b => b.Title))
					{
						if (book.ExpiryDate == null) continue;

						int remainingDays = (book.ExpiryDate.Value - nowDate).Days;
						if (remainingDays < 1 || remainingDays > 7) continue;

						if (String.IsNullOrEmpty(soonToBeExpiredBooks))
						{
							soonToBeExpiredBooks = book.Title;
						}
						else
							soonToBeExpiredBooks += Environment.NewLine + book.Title;
					}

					if (!String.IsNullOrEmpty(soonToBeExpiredBooks))
					{
						Zalrazo.Utilities.Log.Instance.Info(soonToBeExpiredBooks);
						BookExpiryMessageBox bookExpiryMessageBox = new BookExpiryMessageBox(soonToBeExpiredBooks);
						bookExpiryMessageBox.Owner = this;
						bookExpiryMessageBox.ShowDialog();
					}
					else
					{
						Zalrazo.Utilities.Log.Instance.Info("No books are expiring soon.");
					}

					var podsBook = context.Books.Where(b => b.BookId == UserSettingsManager.OlfBookId).FirstOrDefault();
					if (podsBook != null && podsBook.ExpiryDate != null)
					{
						int remainingDays = (podsBook.ExpiryDate.Value - nowDate).Days;
						if (remainingDays > 0 && remainingDays <= 7)
						{
							PodsExpiryMessage podsExpiryMessage = new PodsExpiryMessage(remainingDays);
							podsExpiryMessage.OnExtend += ExtendPodsExpiry;
							podsExpiryMessage.Owner = this;
							podsExpiryMessage.ShowDialog();
						}
					}
				}
			}
			catch (Exception ex)
			{
				Zalrazo.Utilities.Log.Instance.Error(ex, "Exception at CheckBookExpiry() of MainWindows.xaml.cs.");
			}
		}

		private void ExtendPodsExpiry(object sender, EventArgs e)
		{
			ActivateButton_Click(null, null);
		}

		/// <summary>
		/// Returns true only when a newer version exists and its download has been started. First
		/// it deletes a leftover UpdatePseTemp folder under the user's documents folder. An
		/// access-denied error on "update.exe" there is treated as an installation still running,
		/// and the app shuts down with exit code 1.
		/// </summary>
		private bool CheckApplicationUpdate()
		{
			string setupUrl = domainUrl + "/" + siteName + "/app/windows/PesonaSetup.exe";
			string updaterUrl = domainUrl + "/" + siteName + "/app/windows/update.bat";
			string setupFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\UpdatePseTemp";
			string setupPath = setupFolderPath + @"\update.exe";
			string updaterPath = setupFolderPath + @"\update.bat";

			if (System.IO.Directory.Exists(setupFolderPath))
			{
				try
				{
					System.IO.Directory.Delete(setupFolderPath, true);
				}
				catch (Exception ex)
				{
					if (ex.Message.Contains("Access to the path 'update.exe' is denied."))
					{
						MessageBox.Show(this, "There is an installation in progress. Press OK to exit and finish the installation.",
						"Installation Detected", System.Windows.MessageBoxButton.OK);

						Application.Current.Shutdown(1);
						return false;
					}
					// Any other failure leaves the folder partly deleted, so the update waits for
					// a later start.
					Zalrazo.Utilities.Log.Instance.Error(ex, "Exception at CheckApplicationUpdate() of MainWindows.xaml.cs.");
					return false;
				}
			}

			if (!this.HasNewerVersion())
			{
				return false;
			}

			// When an update exists, the main window is hidden and the splash closed before the
			// desktop-only message box; the folder is then recreated as hidden.
			this.Visibility = System.Windows.Visibility.Hidden;
			SplashManager.CloseSplash();
			MessageBox.Show("Versi baru tersedia untuk diunduh." + Environment.NewLine + "Tekan OK untuk mengunduh versi terbaru.", "Pembaruan Aplikasi", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
			var setupFolder = System.IO.Directory.CreateDirectory(setupFolderPath);
			setupFolder.Attributes = System.IO.FileAttributes.Directory | System.IO.FileAttributes.Hidden;

			var cts = new CancellationTokenSource();
			var loadingWindow = new LoadingWindow(cts, "Sedang mengunduh versi terbaru. Mohon tunggu.");
			var bw = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

			bw.ProgressChanged += loadingWindow.UpdateProgress;

			bw.DoWork += bgUpdateApp_DoWork;
			bw.RunWorkerCompleted += bgUpdateApp_RunWorkerCompleted;

			// The loading window, the cancellation source and all paths reach bgUpdateApp_DoWork
			// as one seven-item Tuple, and the worker reports progress straight to
			// loadingWindow.UpdateProgress.
			var prms = new Tuple<LoadingWindow, CancellationTokenSource, string, string, string, string, string>(
				loadingWindow,
				cts,
				setupUrl,
				setupPath,
				updaterUrl,
				updaterPath,
				setupFolderPath);

			loadingWindow.Topmost = true;
			loadingWindow.Show();
			Zalrazo.Utilities.Log.Instance.Info("Begin downloading latest app setup asychronously.");

			// RunWorkerAsync returns at once, so true is returned while the download is still
			// running.
			bw.RunWorkerAsync(prms);

			return true;
		}
	}
}
