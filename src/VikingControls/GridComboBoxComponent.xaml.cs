/*
 * A WPF user control that shows a text value and, on click, opens a popup grid bound to a
 * DataTable of components, where the user can change per-row quantities, toggle a favourite flag
 * and press manager, help, clear or OK buttons. Hovering attaches the click handler and shows the
 * arrow. A click raises popupOpen so the host can supply dtComponents, and opens nothing while
 * that table is null. showPopup and closePopup swap handler sets, and each real close raises
 * valueChanged with the same table, whose rows hold the edits.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace ControlLib {
	/// <summary>
    /// Interaction logic for GridComboBoxComponent.xaml
    /// </summary>
    public partial class GridComboBoxComponent : UserControl
		{
		public delegate void popupOpenDelegate(object sender);
		public delegate void valueChangedDelegate(object sender, DataTable dataTable);
		/// <summary>
		/// The button argument is the clicked element; the row is null for the manager and help
		/// buttons and is the clicked row for the location image.
		/// </summary>
		public delegate void     buttonClickDelegate(object sender, Object button, DataTable dataGrid,DataRow row);
		
		public event valueChangedDelegate valueChanged;
		public event popupOpenDelegate popupOpen;
		public event buttonClickDelegate     buttonClick;

		/// <summary>
		/// Set true only by the Clear button and reset on every open, so a valueChanged listener
		/// can tell a clear from an OK close.
		/// </summary>
		public bool              ClearComponents {get;set;}
		private bool    bShowClearButton {get;set;} = true;
		/// <summary>
		/// Static, so one flag is shared by every instance; closePopup sets it and a mouse leave
		/// clears it.
		/// </summary>
		static public bool justClosed {get;set;} = false;
		private string myKey = "";
		/// <summary>
		/// Each change of selectedValue is copied into the Nennweite text through OnSetValue.
		/// </summary>
		public static readonly DependencyProperty SetValueProperty = DependencyProperty.Register("selectedValue", typeof(string), typeof(GridComboBoxComponent), 
			new PropertyMetadata("", new PropertyChangedCallback(OnSetValue)));
		/// <summary>
		/// Binds two-way by default and pushes to the source on every change; OnSetKey stores the
		/// new value in myKey.
		/// </summary>
		public static readonly DependencyProperty SetKeyProperty   = DependencyProperty.Register("selectedKey", typeof(string), typeof(GridComboBoxComponent),
			new FrameworkPropertyMetadata() { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, PropertyChangedCallback = new PropertyChangedCallback(OnSetKey) });

		public Popup CurrentPopup;
		public DataRowView callingDataRow = null;

		public DataRowView rowView;
		public Object selection;
		/// <summary>
		/// The row behind the last clicked row image; Qty and Fav read and write through it, so it
		/// must be set by a row handler before either is used.
		/// </summary>
		private DataRow Row = null;
		public DataTable dtComponents;

		public readonly static string pinPng = @"c:\programData\Viking\Resources\Images\pinInTable.png";
		public readonly static string unPinPng = @"c:\programData\Viking\Resources\Images\unPinInTable.png";

		public GridComboBoxComponent() {
			InitializeComponent();
			try {
				// If the arrow image cannot be loaded, the arrow is left without a source.
				ImageSource imageSource = new BitmapImage(new Uri(@"C:\ProgramData\Viking\Resources\Images\downArrow12x12.png"));
				this.arrow.Source = imageSource;
			}catch {
				this.arrow.Source = null;
			}

			// Removing before adding keeps each handler attached once; MouseUp is attached only
			// later, by a mouse enter.
			this.MouseUp            -= GridComboBox_MouseUp;
			this.MouseEnter         -= GridComboBox_MouseEnter;
			this.MouseLeave         -= GridComboBox_MouseLeave;
			dtComponents			 = null;
			this.MouseEnter         += GridComboBox_MouseEnter;
			this.MouseLeave         += GridComboBox_MouseLeave;
		}

		private void Btn_MouseDown(object sender, MouseButtonEventArgs e) {
			// Records the grid's current item and marks the event handled before telling the host;
			// no row is passed.
			selection = this.dgvMyPopUp.CurrentCell.Item;
			e.Handled = true;
			buttonClick?.Invoke(this, sender, dtComponents, null);
		}
		private void Btn_MouseDownClear(object sender, MouseButtonEventArgs e) {
			this.ClearComponents = true;
			e.Handled = true;
			// Passes true because the pointer is on the popup button, which would otherwise block
			// the close.
			this.closePopup(true);
		}
		private void Btn_MouseDownOk(object sender, MouseButtonEventArgs e) {
			e.Handled = true;
			this.closePopup(true);
		}
		private void localize(string name = "") {
			// this will localize component text
			btnCMgr.Text    = ZenbeRel.res.Str("Component")+(bShowClearButton ? System.Environment.NewLine : "")+ZenbeRel.res.Str("  Manager");
			btnClear.Text   = ZenbeRel.res.Str("Clear");
			btnHelp.Text    = ZenbeRel.res.Str("Help");
			btnOk.Text      = ZenbeRel.res.Str("Ok");
			btnClear.Visibility = bShowClearButton ? Visibility.Visible : Visibility.Hidden;
		}
		private void GridComboBox_MouseUp(object sender, MouseButtonEventArgs e) {
			// Detaches itself so one click toggles once; the next mouse enter attaches it again.
			this.MouseUp -= GridComboBox_MouseUp;
			e.Handled     = true;
			if(MyPopup == null) { return; } 
			if(MyPopup.IsOpen) {
				closePopup();
			} else {
				// Raised before the null check so a listener can still fill dtComponents for this
				// click; binding or showing errors are swallowed.
				popupOpen?.Invoke(this);
				try {
					if(dtComponents != null) { 
						this.dgvMyPopUp.ItemsSource = dtComponents.DefaultView;
						this.showPopup();
					}
				}catch {
				}
			}
		}
		private void showPopup() {
			MyPopup.IsOpen                         = true;
			ClearComponents                        = false;
			MyPopup.Visibility                     = Visibility.Visible;
			this.Background                        = new SolidColorBrush(Color.FromRgb(97,97,97));  
			// Replaces the grey set on the line before.
			this.Background                        =  (Brush) this.FindResource("VikingButtonBlueBrush");  
			this.Foreground                       = System.Windows.Media.Brushes.WhiteSmoke;
			localize();

			this.MouseEnter                       -= GridComboBox_MouseEnter;
			this.MouseLeave                       -= GridComboBox_MouseLeave;
			// Attached here and removed in closePopup, so opens and closes must alternate or the
			// handlers would stack.
			btnCMgr.MouseDown                     += Btn_MouseDown;
			btnClear.MouseDown                    += Btn_MouseDownClear;
			btnHelp.MouseDown                     += Btn_MouseDown;
			btnOk.MouseDown                       += Btn_MouseDownOk;
			MyPopup.MouseLeave               += this.MyPopup_MouseLeave;
		}
		public  void  closePopup(bool ignoreMouseOver = false) {
			// Callers acting from inside the popup pass true; the others only close once the
			// pointer has left it.
			if (MyPopup.IsMouseOver && !ignoreMouseOver) {
				// ignore the close popup while the mouse is over the popup
				return;
			}

			btnCMgr.MouseDown                      -= Btn_MouseDown;
			btnClear.MouseDown                     -= Btn_MouseDownClear;
			btnHelp.MouseDown                      -= Btn_MouseDown;
			btnOk.MouseDown                        -= Btn_MouseDownOk;
			MyPopup.MouseLeave                  -= this.MyPopup_MouseLeave;
			MyPopup.IsOpen                         = false;
			MyPopup.Visibility                     = Visibility.Collapsed;
			this.MouseEnter                       += GridComboBox_MouseEnter;
			this.MouseLeave                       += GridComboBox_MouseLeave;
			justClosed                             = true;
			this.Background                        = System.Windows.Media.Brushes.Transparent;
			this.Foreground                        = System.Windows.Media.Brushes.Black; 
			this.arrow.Visibility                  = Visibility.Collapsed;
			// Raised on every close that gets past the mouse-over check, including Escape and
			// leaving the popup.
			this.valueChanged?.Invoke(this, dtComponents);
		}
		private void GridComboBox_MouseLeave(object sender, MouseEventArgs e) {
			arrow.Visibility = Visibility.Hidden;
			if (this.MyPopup.IsOpen && !MyPopup.IsMouseOver) {
				// when the mouse leaves the control remove the popup
				this.closePopup();
				e.Handled = true;
			}
			justClosed = false;
			// Clicks after leaving no longer open the popup until the pointer enters again.
			this.MouseUp -= GridComboBox_MouseUp;
			e.Handled = true;
		}
		private void GridComboBox_MouseEnter(object sender, MouseEventArgs e) {
			arrow.Visibility = Visibility.Visible;

			this.MouseUp -= GridComboBox_MouseUp;
			this.MouseUp += GridComboBox_MouseUp;
			e.Handled = true;
		}
		private void MyPopup_MouseLeave(object sender, MouseEventArgs e) {
			this.closePopup();
		}
		private void MyPopup_LostFocus(object sender, RoutedEventArgs e) {
		}
		/// <summary>
		/// Searches depth first: each child is tested, then its subtree, before the next sibling.
		/// If the first child is a Border holding a TextBox and the second child is a TextBox, the
		/// one inside the Border is returned. Null input or no match gives null.
		/// </summary>
		public static T GetFirstVisualChild<T>(DependencyObject depObj) where T : DependencyObject {
			if (depObj != null) {
				for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++) {
					DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
					if (child != null && child is T result) {
						return result;
					}

					T childItem = GetFirstVisualChild<T>(child);
					if (childItem != null) return childItem;
				}
			}
			return null;
		}
		private void PopUp_PreviewKeyDown(object sender, KeyEventArgs e) {
			if (e.Key == Key.Escape) {
				// Like any close without the flag, this does nothing while the pointer is over the
				// popup.
				this.closePopup();
			}
			base.OnKeyDown(e);
		}
		private void setText(string val) {
			this.Nennweite.Text = val;
		}
		private void OnSetValueChanged(DependencyPropertyChangedEventArgs e) {
			this.setText(e.NewValue.ToString());
		}
		private static void OnSetValue(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			(d as GridComboBoxComponent).OnSetValueChanged(e);
		}
		public string selectedValue {
			get { return (string)GetValue(SetValueProperty); }
			set { SetValue(SetValueProperty, value); }
		}

		private void setKey(string val) {
			myKey = val;
		}
		private void OnSetKeyChanged(DependencyPropertyChangedEventArgs e) {
			this.setKey((string)e.NewValue);
		}
		private static void OnSetKey(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			(d as GridComboBoxComponent).OnSetKeyChanged(e);
		}
		public string selectedKey {
			get { return (string)GetValue(SetKeyProperty); }
			set { SetValue(SetKeyProperty, value); }
		}
		private void FavImage_MouseDown(object sender, MouseButtonEventArgs e) {
			Row = ((DataRowView)((FrameworkElement)sender).DataContext).Row;
			// The sender is a Grid whose first child is the pin image.
			var img = (Image)((Grid)sender).Children[0];
			var nextStr = img.Source.ToString();
			// A source path containing "un" switches to the pin image and sets fav to "Y"; any
			// other path switches to the unpin image and sets "N".
			var pinStr = nextStr.Contains("un") ? pinPng : unPinPng;
			this.Fav = nextStr.Contains("un") ? "Y" : "N";
			ImageSource imageSource = new BitmapImage(new Uri(pinStr));
			img.Source = imageSource;
		}
		
		public long     Qty {
			get {
				// The cast needs the qty column to hold a long value.
				return (long)Row["qty"];
			}
			set {
				Row["qty"] = value;
			}
		}
		public string   Fav {
			get {
				return (string)Row["fav"];
			}
			set {
				Row["fav"] = value;
			}
		}

		private void AddImage_MouseDown(object sender, MouseButtonEventArgs e) {
			Row = ((DataRowView)((FrameworkElement)sender).DataContext).Row;
			Qty++;
			// Clamped after the increment: 99 becomes 100 and then 99.
			if(Qty > 99) Qty = 99;
		}
		private void DelImage_MouseDown(object sender, MouseButtonEventArgs e) {
			Row = ((DataRowView)((FrameworkElement)sender).DataContext).Row;
			Qty--;
			// Clamped after the decrement: 0 becomes -1 and then 0.
			if (Qty < 0) Qty = 0;
		}
		private void Name_MouseDown(object sender, MouseButtonEventArgs e) {
			// Adds one to the clicked row, then closes only if the pointer is no longer over the
			// popup.
			this.AddImage_MouseDown(sender, e);
			this.closePopup();
		}
		private void LocImage_MouseDown(object sender, MouseButtonEventArgs e) {
			Row = ((DataRowView)((FrameworkElement)sender).DataContext).Row;
			// Closes first, so valueChanged fires before the host receives buttonClick with the
			// clicked row.
			this.closePopup(true);
			buttonClick?.Invoke(this, sender, dtComponents, Row);
		}
	}
}
