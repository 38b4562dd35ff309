/*
 * Compares two texts side by side. The user types or loads text into two boxes, and RunCompare
 * diffs them using the chosen case and whitespace options. It builds one row view model per shown
 * row and records where each difference block starts, so Next and Prev can step through the
 * blocks. The page switches between an edit panel and a result panel. Loading a file returns to
 * edit mode, while swapping or changing an option re-runs the diff only when results are showing.
 * Texts and titles are copied into static fields on leaving and restored on arrival.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DevDock.Core.Diff;
using DevDock.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace DevDock.Pages
{
    public sealed partial class ComparePage : Page
    {
        /// <summary>
        /// Static so the contents outlive any single page instance; these are written only in
        /// OnNavigatedFrom.
        /// </summary>
        private static string _leftText = "";
        private static string _rightText = "";
        private static string _leftTitle = "Left";
        private static string _rightTitle = "Right";

        private List<DiffRowViewModel> _rows = new List<DiffRowViewModel>();
        /// <summary>
        /// Positions in _rows, not in the diff result, of the first row of each hunk, so they stay
        /// correct after equal rows are filtered out.
        /// </summary>
        private List<int> _hunks = new List<int>();
        /// <summary>
        /// -1 means no hunk is selected yet, so Next moves to hunk 0.
        /// </summary>
        private int _currentHunk = -1;

        public ComparePage()
        {
            InitializeComponent();
            NavigationCacheMode = NavigationCacheMode.Required;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            LeftBox.Text = _leftText;
            RightBox.Text = _rightText;
            LeftTitle.Text = _leftTitle;
            RightTitle.Text = _rightTitle;
            // Results are shown again only if this instance already built rows; otherwise the page
            // opens in edit mode.
            SetEditMode(_rows.Count == 0);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            _leftText = LeftBox.Text;
            _rightText = RightBox.Text;
            _leftTitle = LeftTitle.Text;
            _rightTitle = RightTitle.Text;
        }

        private void SetEditMode(bool edit)
        {
            EditToggle.IsChecked = edit;
            EditPanel.Visibility = edit ? Visibility.Visible : Visibility.Collapsed;
            ResultPanel.Visibility = edit ? Visibility.Collapsed : Visibility.Visible;
        }

        private void EditToggle_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked already holds the new state here. Unchecking leaves edit mode through
            // RunCompare, which ends with SetEditMode(false).
            if (EditToggle.IsChecked == true)
            {
                SetEditMode(true);
                return;
            }
            RunCompare();
        }

        private void Compare_Click(object sender, RoutedEventArgs e)
        {
            RunCompare();
        }

        private void Option_Changed(object sender, RoutedEventArgs e)
        {
            // The null-conditional covers ResultPanel not yet being assigned when this handler
            // runs.
            if (ResultPanel?.Visibility == Visibility.Visible)
            {
                RunCompare();
            }
        }

        private void RunCompare()
        {
            // With nothing selected, SelectedIndex is -1; Math.Max turns it into 0, so the first
            // WhitespaceMode value is used.
            var options = new DiffOptions(
                IgnoreCaseToggle.IsChecked == true,
                (WhitespaceMode)Math.Max(0, WhitespaceBox.SelectedIndex));
            DiffResult result = TextDiff.Compare(LeftBox.Text, RightBox.Text, options);
            bool diffOnly = DiffOnlyToggle.IsChecked == true;

            _rows = new List<DiffRowViewModel>();
            _hunks = new List<int>();
            HashSet<int> hunkStarts = result.HunkStarts.ToHashSet();
            for (int i = 0; i < result.Rows.Count; i++)
            {
                DiffRow row = result.Rows[i];
                if (diffOnly && row.Kind == DiffKind.Equal)
                {
                    continue;
                }
                // Records the index the row is about to get in _rows. For example, with diff-only
                // on and result rows Equal, Equal, then a hunk starting at 2, the hunk is stored
                // as 0. A start on a skipped row is not recorded.
                if (hunkStarts.Contains(i))
                {
                    _hunks.Add(_rows.Count);
                }
                _rows.Add(new DiffRowViewModel(row));
            }

            DiffList.ItemsSource = _rows;
            _currentHunk = -1;
            // The difference count comes from the unfiltered result, so it does not depend on the
            // diff-only toggle.
            SummaryText.Text = result.Identical
                ? "Identical"
                : $"{result.HunkStarts.Count} difference(s) · {result.Modified} changed · {result.Deleted} removed · {result.Added} added";
            // This must come before GoToHunk, which does nothing unless ResultPanel is visible.
            SetEditMode(false);
            if (_hunks.Count > 0)
            {
                GoToHunk(0);
            }
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            GoToHunk(_currentHunk + 1);
        }

        private void Prev_Click(object sender, RoutedEventArgs e)
        {
            GoToHunk(_currentHunk - 1);
        }

        private void GoToHunk(int index)
        {
            if (_hunks.Count == 0 || ResultPanel.Visibility != Visibility.Visible)
            {
                return;
            }
            // Keeps navigation in range. With 3 hunks, Next from hunk 2 asks for 3 and stays on 2,
            // and Prev from 0 asks for -1 and stays on 0.
            _currentHunk = Math.Clamp(index, 0, _hunks.Count - 1);
            DiffRowViewModel row = _rows[_hunks[_currentHunk]];
            DiffList.SelectedItem = row;
            DiffList.ScrollIntoView(row, ScrollIntoViewAlignment.Leading);
        }

        private void Swap_Click(object sender, RoutedEventArgs e)
        {
            (LeftBox.Text, RightBox.Text) = (RightBox.Text, LeftBox.Text);
            (LeftTitle.Text, RightTitle.Text) = (RightTitle.Text, LeftTitle.Text);
            if (ResultPanel.Visibility == Visibility.Visible)
            {
                RunCompare();
            }
        }

        private async void Open_Click(object sender, RoutedEventArgs e)
        {
            var picker = new FileOpenPicker();
            picker.FileTypeFilter.Add("*");
            // In a desktop WinUI app the picker must be tied to the main window's handle before it
            // is shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
            StorageFile file = await picker.PickSingleFileAsync();
            if (file == null)
            {
                return;
            }
            // A Tag of "L" targets the left box; any other tag targets the right.
            await LoadFileAsync(file, (string)((FrameworkElement)sender).Tag == "L");
        }

        private void Box_DragOver(object sender, DragEventArgs e)
        {
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                e.AcceptedOperation = DataPackageOperation.Copy;
            }
        }

        private async void Box_Drop(object sender, DragEventArgs e)
        {
            if (!e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                return;
            }
            IReadOnlyList<IStorageItem> items = await e.DataView.GetStorageItemsAsync();
            List<StorageFile> files = items.OfType<StorageFile>().ToList();
            bool left = (string)((FrameworkElement)sender).Tag == "L";
            // With two or more files, the first two fill the left and right boxes and are compared
            // at once; the rest are ignored, as is which box received the drop.
            if (files.Count >= 2)
            {
                await LoadFileAsync(files[0], true);
                await LoadFileAsync(files[1], false);
                RunCompare();
            }
            else if (files.Count == 1)
            {
                await LoadFileAsync(files[0], left);
            }
        }

        private async Task LoadFileAsync(StorageFile file, bool left)
        {
            string text;
            // The true argument makes the reader detect the encoding from a byte order mark.
            using (var reader = new StreamReader(await file.OpenStreamForReadAsync(), true))
            {
                text = await reader.ReadToEndAsync();
            }
            if (left)
            {
                LeftBox.Text = text;
                LeftTitle.Text = file.Path;
            }
            else
            {
                RightBox.Text = text;
                RightTitle.Text = file.Path;
            }
            // Loading a file switches to edit mode instead of refreshing any shown results.
            SetEditMode(true);
        }
    }
}
