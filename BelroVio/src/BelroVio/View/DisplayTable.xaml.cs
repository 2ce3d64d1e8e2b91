/*
 * Pages the rows of a DataTable into a caller-supplied DataGrid and draws a pager under it.
 * ShowPages copies the rows into a private table, works out the page count and shows page 1. Each
 * navigation handler only changes the 1-based pIndex and calls ReadDataTable. ReadDataTable binds
 * a table holding just that page's rows, then DisplayPagingInfo redraws the first/prev/next/last
 * state and a strip of up to five numbered tiles. ShowPages must run before any navigation,
 * because it is the only place that sets grdList and _dt.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelroVio.View
{
    public partial class DisplayTable : UserControl
    {
        /// <summary>
        /// Matches only strings of one or more ASCII digits, so "", "-3", "+3" and "3a" all fail.
        /// </summary>
        private static Regex RegNumber = new Regex("^[0-9]+$");
        public DisplayTable()
        {
            InitializeComponent();

            // Handlers are attached on the first Loaded rather than in XAML, so the first/last
            // TextBlocks only respond once the control is in the visual tree. A reload keeps them.
            this.Loaded += delegate {
                // Loaded can fire again when the control is re-added to the visual tree; without
                // this flag a second subscription would make one click on Prev step back two
                // pages.
                if (handlersAttached)
                    return;
                handlersAttached = true;
                btnFirst.MouseLeftButtonUp += btnFirst_Click;
                btnFirst.MouseLeftButtonDown += btnFirst_MouseLeftButtonDown;
                btnPrev.MouseLeftButtonUp += btnPrev_Click;
                btnPrev.MouseLeftButtonDown += btnPrev_MouseLeftButtonDown;
                btnLast.MouseLeftButtonUp += btnLast_Click;
                btnLast.MouseLeftButtonDown += btnLast_MouseLeftButtonDown;
                btnGo.Click += btnGo_Click;
            };
        }
        
        bool handlersAttached = false;
        /// <summary>
        /// The grid that pages are bound into; it is only assigned in ShowPages.
        /// </summary>
        DataGrid grdList;
        /// <summary>
        /// Private copy of the caller's rows, so later edits to the caller's table do not change
        /// the pages.
        /// </summary>
        DataTable _dt = new DataTable();
        int pageNum = 10;   // 定义page分页数量  
        int pIndex = 1;   // 定义当前页数  
        int MaxIndex = 1; // 总页数 
        int allNum;//总数

        /// <summary>
        /// Null or empty input returns at once, leaving the previous page, pager and paging state
        /// as they were. Num must be positive, because SetMaxIndex divides the row count by it.
        /// </summary>
        public void ShowPages(DataGrid grd, DataTable ds, int Num)
        {
            if (ds == null || ds.Rows.Count == 0)
            {
                return;
            }

            if (ds.Rows.Count == 0)
            {
                return;
            }
            // Clone copies only the schema; the loop below then imports each row into it.
            _dt = ds.Clone();

            grdList = grd;
            pageNum = Num;
            // Every new data set starts again at page 1, whatever page was showing before.
            pIndex = 1;

            foreach (DataRow item in ds.Rows)
            {
                _dt.ImportRow(item);
            }

            SetMaxIndex();
            ReadDataTable();
            // Only this method enables the go-to-page box and button, and only when there is more
            // than one page.
            if (MaxIndex > 1)
            {
                pageGo.IsReadOnly = false; 
                btnGo.IsEnabled = true;
            }
        }

        private void ReadDataTable()
        {
            try
            {
                DataTable ds = _dt.Clone();
                // Worked example with pageNum 10 and pIndex 3: indexS is 20. With 25 rows, 25 <
                // 30, so the else loop copies rows 20 to 24; with 30 rows, the first loop copies
                // rows 20 to 29.
                int indexS = pageNum * (pIndex - 1);
                // Keeps the start at row 0 should pIndex ever be 0 or less.
                indexS = indexS > 0 ? indexS : 0;
                if (_dt.Rows.Count >= (pageNum * pIndex))
                {

                    for (int i = indexS; i < pageNum * pIndex; i++)
                    {
                        ds.ImportRow(_dt.Rows[i]);
                    }
                }
                else
                {
                    for (int i = indexS; i < _dt.Rows.Count; i++)
                    {
                        ds.ImportRow(_dt.Rows[i]);
                    }
                }
                // The grid is bound to the view of this per-page table, not to _dt, so it only
                // ever holds one page of rows.
                grdList.ItemsSource = ds.DefaultView;
                ds.Dispose();
            }
            catch
            {
                // Any exception while building the page shows a generic message box. The finally
                // block below still redraws the pager from the current pIndex.
                MessageBox.Show("错误");
                return;
            }
            finally
            {
                DisplayPagingInfo();
            }
        }

        private void DisplayPagingInfo()
        {
            // Gray is the tile background for ordinary page numbers; blue marks the current page
            // and the tile under the mouse.
            BitmapImage grayImage = new BitmapImage(new Uri("pack://application:,,,/BelroVio;component/Resources/NumberBorder-gray.png"));
            BitmapImage blueImage = new BitmapImage(new Uri("pack://application:,,,/BelroVio;component/Resources/NumberBorder.png"));

            // With a single page, pIndex is both 1 and MaxIndex, so this check and the next one
            // disable all four navigation buttons.
            if (pIndex == 1)
            {
                btnPrev.IsEnabled = false;
                btnFirst.IsEnabled = false;
            }
            else
            {
                btnPrev.IsEnabled = true;
                btnFirst.IsEnabled = true;
            }

            if (pIndex == MaxIndex)
            {
                btnNext.IsEnabled = false;
                btnLast.IsEnabled = false;
            }
            else
            {
                btnNext.IsEnabled = true;
                btnLast.IsEnabled = true;
            }

            // Shows a window of at most five numbers, starting two before the current page.
            // Examples: pIndex 7 with 20 pages gives 5..9; pIndex 2 gives 1..5; pIndex 19 gives
            // 17..20, because the window is cut at MaxIndex rather than shifted back.
            int firstPage = pIndex - 2 > 0 ? pIndex - 2 : 1;
            int lastPage = firstPage + 4 > MaxIndex ? MaxIndex : firstPage + 4;

            // Children and columns are both cleared, so each number goes into its own new column.
            grid.Children.Clear();
            grid.ColumnDefinitions.Clear();

            for (int i = firstPage; i <= lastPage; i++)
            {
                ColumnDefinition columnDefinition = new ColumnDefinition();
                grid.ColumnDefinitions.Add(columnDefinition);

                Grid pageGrid = new Grid();
                pageGrid.Background = new ImageBrush(grayImage);
                pageGrid.Margin = new Thickness { Left = 5 };
                pageGrid.HorizontalAlignment = HorizontalAlignment.Center;
                pageGrid.VerticalAlignment = VerticalAlignment.Center;
                pageGrid.Width = 24;
                pageGrid.Height = 24;
                pageGrid.IsEnabled = true;

                TextBlock page = new TextBlock();
                page.Text = i.ToString();
                page.Style = this.FindResource("PageTextBlock3") as System.Windows.Style;
                // The handlers are attached to the 24x24 tile rather than to the text, so a click
                // anywhere on the tile counts. They find the number through the tile's first
                // child.
                pageGrid.MouseLeftButtonUp += tbl_MouseLeftButtonUp;
                pageGrid.MouseLeftButtonDown += tbl_MouseLeftButtonDown;
                pageGrid.MouseEnter += tbl_MouseEnter;
                pageGrid.MouseLeave += tbl_MouseLeave;
                pageGrid.Cursor = System.Windows.Input.Cursors.Hand;

                // The current page's tile is disabled, so it takes no clicks or hover, and it
                // keeps its blue background.
                if (i == pIndex)
                {
                    pageGrid.IsEnabled = false;
                    pageGrid.Background = new ImageBrush(blueImage);
                }

                pageGrid.Children.Add(page);

                // Each tile goes into the column just added, so tiles run left to right in page
                // order.
                Grid.SetColumn(pageGrid, grid.ColumnDefinitions.Count - 1);
                Grid.SetRow(pageGrid, 0);

                grid.Children.Add(pageGrid);
            }
        }

        //first
        private void btnFirst_Click(object sender, EventArgs e)
        {
            pIndex = 1;
            ReadDataTable();
            
        }
        private void btnFirst_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marks the press handled so it does not bubble to ancestor elements. The page change
            // itself happens on button-up.
            e.Handled = true;
        }

        //previous
        private void btnPrev_Click(object sender, EventArgs e)
        {
            // Stops at page 1 even when this is invoked while the button is enabled.
            if (pIndex <= 1) { return; }
            pIndex--;
            ReadDataTable();
        }
        private void btnPrev_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        //next
        private void btnNext_Click(object sender, EventArgs e)
        {
            if (pIndex >= MaxIndex) { return; }
            pIndex++;
            ReadDataTable();

        }
        private void btnNext_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        //last
        private void btnLast_Click(object sender, EventArgs e)
        {
            pIndex = MaxIndex;
            ReadDataTable();

        }
        private void btnLast_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Works out the page count by rounding up. With pageNum 10: 25 rows gives 25/10 = 2, and
        /// since 2*10 ≠ 25 and 25 &gt; 20, the count becomes 3. Exactly 30 rows stays at 3.
        /// </summary>
        private void SetMaxIndex()
        {
            int pageCount = _dt.Rows.Count / pageNum;
            if (_dt.Rows.Count != pageCount * pageNum)
            {
                if (_dt.Rows.Count < pageCount * pageNum)
                    pageCount--;
                else
                    pageCount++;
            }
            MaxIndex = pageCount;
            allNum = _dt.Rows.Count;
        }

        private void btnGo_Click(object sender, RoutedEventArgs e)
        {
            // Text that is not all digits, including empty text, is ignored. In every case the box
            // is cleared at the end.
            if (IsNumber(pageGo.Text))
            {
                // A number too long for an int is past any last page.
                int dest = int.TryParse(pageGo.Text, out dest) ? dest : int.MaxValue;

                // With 3 pages, "2" goes to page 2 and "7" goes to page 3. "0" or "000" matches
                // neither branch, so the page stays unchanged.
                if (dest > 0 && dest <= MaxIndex)
                {
                    pIndex = dest;
                    ReadDataTable();
                }
                else if (dest > MaxIndex)
                {
                    pIndex = MaxIndex;
                    ReadDataTable();
                }
            }

            pageGo.Text = "";
        }

        private void tbl_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            

            // The tile's first child is the TextBlock added in DisplayPagingInfo, whose text came
            // from an int, so int.Parse below gets digits.
            TextBlock tb = (sender as Grid).Children.Cast<UIElement>().First() as System.Windows.Controls.TextBlock;

            if (tb == null)
            {
                return;
            }

            int page = int.Parse(tb.Text);

            // Clamped into 1..MaxIndex before the page is read.
            pIndex = page;
            if (page > MaxIndex)
            {
                pIndex = MaxIndex;
            }
            if (page < 1)
            {
                pIndex = 1;
            }
            
            ReadDataTable();
        }

        private void tbl_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void tbl_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Grid pageGrid = sender as Grid;
            TextBlock tb = (sender as Grid).Children.Cast<UIElement>().First() as System.Windows.Controls.TextBlock;
            BrushConverter converter = new System.Windows.Media.BrushConverter();
            // Hover look: blue bold text on the blue tile. MouseLeave restores gray normal text on
            // the gray tile.
            tb.Foreground = (System.Windows.Media.Brush)converter.ConvertFrom("#FF2878FF");
            tb.FontWeight = FontWeights.Bold;
            BitmapImage blueImage = new BitmapImage(new Uri("pack://application:,,,/BelroVio;component/Resources/NumberBorder.png"));
            pageGrid.Background = new ImageBrush(blueImage);
        }

        private void tbl_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Grid pageGrid = sender as Grid;
            TextBlock tb = (sender as Grid).Children.Cast<UIElement>().First() as System.Windows.Controls.TextBlock;
            BrushConverter converter = new System.Windows.Media.BrushConverter();
            tb.Foreground = (System.Windows.Media.Brush)converter.ConvertFrom("#FF999999");
            tb.FontWeight = FontWeights.Normal;
            BitmapImage grayImage = new BitmapImage(new Uri("pack://application:,,,/BelroVio;component/Resources/NumberBorder-gray.png"));
            pageGrid.Background = new ImageBrush(grayImage);
        }

        /// <summary>
        /// Returns true only when RegNumber matches the whole string.
        /// </summary>
        public static bool IsNumber(string valString)
        {
            if (RegNumber.Match(valString).Success)
                return true;
            return false;
        }
    }
}
