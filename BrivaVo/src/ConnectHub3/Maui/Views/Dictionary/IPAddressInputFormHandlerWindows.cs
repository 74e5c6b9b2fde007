/*
 * Wraps an IPv4 address editor around the IIPAddressInputForm view: CreatePlatformView builds a
 * Border holding a seven-column Grid, with four TextBoxes in the even columns and "." TextBlocks
 * in the odd ones. Each box's TextChanging handler keeps only digits, caps them at three, may move
 * focus to the next box, stores the text in its segment field and calls InsertIPAddressProperty,
 * which joins the four segments and writes the parsed address to VirtualView. In the other
 * direction, MapIPAddress copies the view's address bytes into the boxes. The shared IsUpdating flag
 * stops these two paths from feeding back into each other. The remaining mappers push size,
 * read-only and theme values onto the same boxes by child index.
 */
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Net;
using System.Text.RegularExpressions;

using Application = Microsoft.Maui.Controls.Application;

namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary;

/// <summary>
/// Handler whose platform view is the Border built in CreatePlatformView; every mapper reaches the
/// boxes through PlatformView.Child, so they depend on that layout.
/// </summary>
public class IPAddressInputFormHandlerWindows : ViewHandler<IIPAddressInputForm, Border>
{
  /// <summary>
  /// Latest digit text of each box, read by InsertIPAddressProperty; an empty segment is treated as
  /// 0 there, so a fresh control composes 0.0.0.0.
  /// </summary>
  private string FirstSegment { get; set; } = string.Empty;
  private string SecondSegment { get; set; } = string.Empty;
  private string ThirdSegment { get; set; } = string.Empty;
  private string FourthSegment { get; set; } = string.Empty;

  #region Constructor

  /// <summary>
  /// Registers the static Mapper and CommandMapper below, so each property change on the view is
  /// routed to the matching Map method.
  /// </summary>
  public IPAddressInputFormHandlerWindows() : base(IPAddressInputFormHandlerWindows.Mapper, IPAddressInputFormHandlerWindows.CommandMapper)
  {
  }// constructor// IPAddressInputFormHandlerWindows()

  #endregion//  Constructor


  #region Method

  /// <summary>
  /// ネイティブビューを生成
  /// </summary>
  /// <returns></returns>
  protected override Border CreatePlatformView()
  {
    // Root platform view; the Grid built below becomes its only Child, which is what the mappers
    // cast back to.
    Border border = new();

    // Columns 0, 2, 4 and 6 hold the segment boxes (50 wide) and columns 1, 3 and 5 hold the dots
    // (10 wide); children are added in column order, so Children[i] sits in column i, and the
    // mappers index on that.
    Grid outsideGrid = new();
    outsideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
    outsideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
    outsideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
    outsideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
    outsideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
    outsideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
    outsideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });

    // 1 
    Grid firstSegmentGrid = new();
    Grid.SetColumn(firstSegmentGrid, 0);
    // MinHeight and MinWidth of 0 let the height, width and padding mappers shrink the box below
    // the TextBox's default minimum size.
    TextBox firstSegmentTextBox = new() { Text = string.Empty, HorizontalContentAlignment = HorizontalAlignment.Center, CornerRadius = new CornerRadius(1), MinHeight = 0, MinWidth = 0 };
    firstSegmentGrid.Children.Add(firstSegmentTextBox);
    outsideGrid.Children.Add(firstSegmentGrid);

    // .
    Grid firstDotGrid = new();
    Grid.SetColumn(firstDotGrid, 1);
    // Aligned to the bottom so the dot lines up with the baseline of the digits rather than the
    // middle of the box.
    TextBlock firstDot = new() { Text = ".", VerticalAlignment = VerticalAlignment.Bottom, Padding = new Microsoft.UI.Xaml.Thickness (0) };
    firstDotGrid.Children.Add(firstDot);
    outsideGrid.Children.Add(firstDotGrid);

    // 2
    Grid secondSegmentGrid = new();
    Grid.SetColumn(secondSegmentGrid, 2);
    TextBox secondSegmentTextBox = new() { Text = string.Empty, HorizontalContentAlignment = HorizontalAlignment.Center, CornerRadius = new CornerRadius(1), MinHeight = 0, MinWidth = 0};
    secondSegmentGrid.Children.Add(secondSegmentTextBox);
    outsideGrid.Children.Add(secondSegmentGrid);

    // .
    Grid secondDotGrid = new();
    Grid.SetColumn(secondDotGrid, 3);
    TextBlock secondDot = new() { Text = ".", VerticalAlignment = VerticalAlignment.Bottom, Padding = new Microsoft.UI.Xaml.Thickness (0) };
    secondDotGrid.Children.Add(secondDot);
    outsideGrid.Children.Add(secondDotGrid);

    // 3
    Grid thirdSegmentGrid = new();
    Grid.SetColumn(thirdSegmentGrid, 4);
    TextBox thirdSegmentTextBox = new() { Text = string.Empty, HorizontalContentAlignment = HorizontalAlignment.Center, CornerRadius = new CornerRadius(1), MinHeight = 0, MinWidth = 0 };
    thirdSegmentGrid.Children.Add(thirdSegmentTextBox);
    outsideGrid.Children.Add(thirdSegmentGrid);

    // .
    Grid thirdDotGrid = new();
    Grid.SetColumn(thirdDotGrid, 5);
    TextBlock thirdDot = new() { Text = ".", VerticalAlignment = VerticalAlignment.Bottom, Padding = new Microsoft.UI.Xaml.Thickness (0) };
    thirdDotGrid.Children.Add(thirdDot);
    outsideGrid.Children.Add(thirdDotGrid);

    // 4
    Grid fourthSegmentGrid = new();
    Grid.SetColumn(fourthSegmentGrid, 6);
    TextBox fourthSegmentTextBox = new() { Text = string.Empty, HorizontalContentAlignment = HorizontalAlignment.Center, CornerRadius = new CornerRadius(1), MinHeight = 0, MinWidth = 0 };
    fourthSegmentGrid.Children.Add(fourthSegmentTextBox);
    outsideGrid.Children.Add(fourthSegmentGrid);

    // 1 
    firstSegmentTextBox.TextChanging +=
      (
        TextBox s,
        TextBoxTextChangingEventArgs e
      ) =>
      {
        // At TextChanging, Text already holds the edited value, including whatever was just typed
        // or pasted.
        string inputString = s.Text;

        // When IsUpdating is already true, the text was set by this handler's own write below or by
        // MapIPAddress, so it is only recorded, with no filtering and no write to the view.
        if ( IsUpdating )
        {
          FirstSegment = inputString;
        }// if
        else
        {
          IsUpdating = true;

          // Strips everything but ASCII digits, e.g. "1a2" becomes "12" and a pasted "192.168"
          // becomes "192168", which the next step cuts to "192".
          inputString = Regex.Replace(inputString, "[^0-9]", string.Empty);

          if ( 3 < inputString.Length )
          {
            inputString = inputString[..3];
          }// if

          // Focus moves on once three digits are present or the value exceeds 25, e.g. "7" stays,
          // "25" stays, "30" jumps; TrimStart makes "" fail to parse, so an empty box never jumps.
          if ( inputString.Length == 3 || ( int.TryParse(inputString.TrimStart('0'), out int ret) && 25 < ret ) )
          {
            _ = secondSegmentTextBox.Focus(FocusState.Programmatic);
          }// if

          // Setting Text raises TextChanging again; because IsUpdating is true, that nested call just
          // stores the segment.
          s.Text = inputString;
          FirstSegment = inputString;
          // Every accepted edit recomposes the whole address, so the view tracks the boxes
          // keystroke by keystroke.
          this.InsertIPAddressProperty();

          // Cleared only after the write to the view, so a mapper call raised by that write still
          // sees IsUpdating as true.
          IsUpdating = false;
        }// else
      };
    firstSegmentTextBox.GotFocus += 
      (
        object s,
        RoutedEventArgs e
      ) =>
      {
        // Selecting everything on focus means the next digit replaces the old segment, which pairs
        // with the automatic focus jumps.
        TextBox textBox = s as TextBox;
        textBox.SelectAll();
      };

    // 2
    secondSegmentTextBox.KeyDown +=
      (
        object s,
        Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e
      ) =>
      {
        // Backspace in an already empty box sends focus back to the previous box, whose GotFocus
        // handler then selects its text; the first box has no such handler.
        if ( e.Key == Windows.System.VirtualKey.Back && string.IsNullOrEmpty((s as TextBox).Text))
        {
          _ = firstSegmentTextBox.Focus(FocusState.Programmatic);
        }// if
      };
    secondSegmentTextBox.TextChanging +=
      (
        TextBox s,
        TextBoxTextChangingEventArgs e
      ) =>
      {
        // Same filtering, capping and advance rule as the first box, but advancing to the third
        // box and storing into SecondSegment.
        string inputString = s.Text;

        if (IsUpdating)
        {
          SecondSegment = inputString;
        }// if
        else
        {
          IsUpdating = true;

          inputString = Regex.Replace(inputString, "[^0-9]", string.Empty);
          if (3 < inputString.Length )
          {
            inputString = inputString[..3];
          }// if

          if (inputString.Length == 3 || ( int.TryParse(inputString.TrimStart('0'), out int ret) && 25 < ret ) )
          {
            _ = thirdSegmentTextBox.Focus(FocusState.Programmatic);
          }// if

          s.Text = inputString;
          SecondSegment = inputString;
          this.InsertIPAddressProperty();

          IsUpdating = false;
        }// else
      };
    secondSegmentTextBox.GotFocus +=
      (
        object s,
        RoutedEventArgs e
      ) =>
      {
        TextBox textBox = s as TextBox;
        textBox.SelectAll();
      };

    // 3
    thirdSegmentTextBox.KeyDown +=
      (
        object s,
        Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e
      ) =>
      {
        if (e.Key == Windows.System.VirtualKey.Back && string.IsNullOrEmpty((s as TextBox).Text))
        {
          secondSegmentTextBox.Focus(FocusState.Programmatic);
        }// if
      };
    thirdSegmentTextBox.TextChanging +=
      (
        TextBox s,
        TextBoxTextChangingEventArgs e
      ) =>
      {
        // Same rule again, advancing to the fourth box and storing into ThirdSegment.
        string inputString = s.Text;

        if ( IsUpdating )
        {
          ThirdSegment = inputString;
        }// if
        else
        {
          IsUpdating = true;

          inputString = Regex.Replace(inputString, "[^0-9]", string.Empty);
          if (3 < inputString.Length)
          {
            inputString = inputString[..3];
          }// if

          if ( inputString.Length == 3 || ( int.TryParse(inputString.TrimStart('0'), out int ret) && 25 < ret ) )
          {
            _ = fourthSegmentTextBox.Focus(FocusState.Programmatic);
          }// if

          s.Text = inputString;
          ThirdSegment = inputString;
          this.InsertIPAddressProperty();

          IsUpdating = false;
        }// else
      };
    thirdSegmentTextBox.GotFocus +=
      (
        object s,
        RoutedEventArgs e
      ) =>
      {
        TextBox textBox = s as TextBox;
        textBox.SelectAll();
      };

    // 4
    fourthSegmentTextBox.KeyDown +=
      (
        object s,
        Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e
      ) =>
      {
        // Backspace on an empty fourth box returns to the third, completing the backward chain 4
        // to 3 to 2 to 1.
        if (e.Key == Windows.System.VirtualKey.Back && string.IsNullOrEmpty((s as TextBox).Text))
        {
          _ = thirdSegmentTextBox.Focus(FocusState.Programmatic);
        }// if
      };
    fourthSegmentTextBox.TextChanging +=
      (
        TextBox s,
        TextBoxTextChangingEventArgs e
      ) =>
      {
        // Last segment: digits are filtered and capped at three like the others, but there is no
        // box to advance to, so the focus step is absent.
        string inputString = s.Text;

        if ( IsUpdating )
        {
          FourthSegment = inputString;
        }// if
        else
        {
          IsUpdating = true;

          inputString = Regex.Replace(inputString, "[^0-9]", string.Empty);
          if ( 3 < inputString.Length )
          {
            inputString = inputString[..3];
          }// if

          s.Text = inputString;
          FourthSegment = inputString;
          this.InsertIPAddressProperty();

          IsUpdating = false;
        }// else
      };
    fourthSegmentTextBox.GotFocus +=
      (
        object s,
        RoutedEventArgs e
      ) =>
      {
        TextBox textBox = s as TextBox;
        textBox.SelectAll();
      };

    border.Child = outsideGrid;

    return border;
  }// CreatePlatformView()


  /// <summary>
  /// Combine IPAddress property
  /// </summary>
  private void InsertIPAddressProperty()
  {
    string x = FirstSegment.TrimStart('0');
    if ( string.IsNullOrEmpty(x) )
    {
      x = "0";
    }

    string y = SecondSegment.TrimStart('0');
    if ( string.IsNullOrEmpty(y) )
    {
      y = "0";
    }

    string z = ThirdSegment.TrimStart('0');
    if ( string.IsNullOrEmpty(z) )
    {
      z = "0";
    }

    string w = FourthSegment.TrimStart('0');
    if ( string.IsNullOrEmpty(w) )
    {
      w = "0";
    }

    IPAddress address;
    // If parsing fails, for example when a segment such as "300" is above 255,
    // VirtualView.IPAddress is left unchanged while the boxes keep showing the typed text.
    if ( IPAddress.TryParse($"{x}.{y}.{z}.{w}", out address) )
    {
      // Runs while the calling text handler holds IsUpdating true, so if this assignment leads to
      // MapIPAddress, that mapper returns without rewriting the boxes.
      this.VirtualView.IPAddress = address;
    }// if
  }// InsertIPAddressProperty();

  #endregion// Methods


  #region Property

  /// <summary>
  /// Guard shared by the four TextChanging handlers and MapIPAddress: true while either side is
  /// writing, so neither reacts to the other's writes.
  /// </summary>
  public bool IsUpdating { get; set; }

  #endregion //Property


  #region Mapper

  /// <summary>
  /// Built on ViewHandler.ViewMapper, so the base view properties are still mapped, with these keys
  /// routed to the methods below.
  /// </summary>
  public static IPropertyMapper<IIPAddressInputForm, IPAddressInputFormHandlerWindows> Mapper = new PropertyMapper<IIPAddressInputForm, IPAddressInputFormHandlerWindows>(ViewHandler.ViewMapper)
  {
    [nameof(IIPAddressInputForm.IPAddress)] = MapIPAddress,
    [nameof(IIPAddressInputForm.IsReadOnly)] = MapIsReadOnly,
    [nameof(IIPAddressInputForm.Visibility)] = MapVisibility,
    [nameof(IIPAddressInputForm.FormSize)] = MapFormSize,
    [nameof(IIPAddressInputForm.DotSize)] = MapDotSize,
    [nameof(IIPAddressInputForm.SegmentFontSize)] = MapSegmentFontSize,
    [nameof(IIPAddressInputForm.SegmentHeight)] = MapSegmentHeightSize,
    [nameof(IIPAddressInputForm.SegmentWidth)] = MapSegmentWidthSize,
    [nameof(IIPAddressInputForm.SegmentPadding)] = MapSegmentPaddingSize,
  };// IPAddressInputFormHandlerWindows()

  private static void MapIPAddress(IPAddressInputFormHandlerWindows handler, IIPAddressInputForm view)
  {
    // A change that came from typing in the boxes is not copied back into them, which would
    // otherwise reset text and selection mid-edit.
    if (handler.IsUpdating)
    {
      return;
    }// if

    // With IsUpdating set, the four Text writes below reach the TextChanging handlers only to update
    // the segment fields, not to write back to the view.
    handler.IsUpdating = true;

    (((handler.PlatformView.Child as Grid).Children[0] as Grid).Children[0] as TextBox).Text = view.IPAddress.GetAddressBytes()[0].ToString();
    (((handler.PlatformView.Child as Grid).Children[2] as Grid).Children[0] as TextBox).Text = view.IPAddress.GetAddressBytes()[1].ToString();
    (((handler.PlatformView.Child as Grid).Children[4] as Grid).Children[0] as TextBox).Text = view.IPAddress.GetAddressBytes()[2].ToString();
    (((handler.PlatformView.Child as Grid).Children[6] as Grid).Children[0] as TextBox).Text = view.IPAddress.GetAddressBytes()[3].ToString();

    // Focusing the first box also selects its text through its GotFocus handler, ready for
    // overwriting.
    _ = (((handler.PlatformView.Child as Grid).Children[0] as Grid).Children[0] as TextBox).Focus(FocusState.Programmatic);
    handler.IsUpdating = false;
  }// MapIPAddress()


  /// <summary>
  /// Applies the same read-only flag to all four boxes; the dots are TextBlocks and take no input.
  /// </summary>
  private static void MapIsReadOnly(IPAddressInputFormHandlerWindows handler, IIPAddressInputForm view)
  {
    (((handler.PlatformView.Child as Grid).Children[0] as Grid).Children[0] as TextBox).IsReadOnly = view.IsReadOnly;
    (((handler.PlatformView.Child as Grid).Children[2] as Grid).Children[0] as TextBox).IsReadOnly = view.IsReadOnly;
    (((handler.PlatformView.Child as Grid).Children[4] as Grid).Children[0] as TextBox).IsReadOnly = view.IsReadOnly;
    (((handler.PlatformView.Child as Grid).Children[6] as Grid).Children[0] as TextBox).IsReadOnly = view.IsReadOnly;
  }// MapIsReadOnly()


  private static void MapVisibility(IPAddressInputFormHandlerWindows handler, IIPAddressInputForm view)
  {
    // Only when the view becomes Visible does this copy the app's current light or dark theme onto
    // the boxes and dots; any other visibility value, or any other theme, sets nothing.
    if ( view.Visibility == Microsoft.Maui.Visibility.Visible)
    {
      if (Application.Current?.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Light)
      {
        (((handler.PlatformView.Child as Grid).Children[0] as Grid).Children[0] as TextBox).RequestedTheme = ElementTheme.Light;
        (((handler.PlatformView.Child as Grid).Children[2] as Grid).Children[0] as TextBox).RequestedTheme = ElementTheme.Light;
        (((handler.PlatformView.Child as Grid).Children[4] as Grid).Children[0] as TextBox).RequestedTheme = ElementTheme.Light;
        (((handler.PlatformView.Child as Grid).Children[6] as Grid).Children[0] as TextBox).RequestedTheme = ElementTheme.Light;

        (((handler.PlatformView.Child as Grid).Children[1] as Grid).Children[0] as TextBlock).RequestedTheme = ElementTheme.Light;
        (((handler.PlatformView.Child as Grid).Children[3] as Grid).Children[0] as TextBlock).RequestedTheme = ElementTheme.Light;
        (((handler.PlatformView.Child as Grid).Children[5] as Grid).Children[0] as TextBlock).RequestedTheme = ElementTheme.Light;
      }// if
      else if (Application.Current?.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark)
      {
        (((handler.PlatformView.Child as Grid).Children[0] as Grid).Children[0] as TextBox).RequestedTheme = ElementTheme.Dark;
        (((handler.PlatformView.Child as Grid).Children[2] as Grid).Children[0] as TextBox).RequestedTheme = ElementTheme.Dark;
        (((handler.PlatformView.Child as Grid).Children[4] as Grid).Children[0] as TextBox).RequestedTheme = ElementTheme.Dark;
        (((handler.PlatformView.Child as Grid).Children[6] as Grid).Children[0] as TextBox).RequestedTheme = ElementTheme.Dark;

        (((handler.PlatformView.Child as Grid).Children[1] as Grid).Children[0] as TextBlock).RequestedTheme = ElementTheme.Dark;
        (((handler.PlatformView.Child as Grid).Children[3] as Grid).Children[0] as TextBlock).RequestedTheme = ElementTheme.Dark;
        (((handler.PlatformView.Child as Grid).Children[5] as Grid).Children[0] as TextBlock).RequestedTheme = ElementTheme.Dark;
      }// else if
    }// if
  }// MapVisibility()


  /// <summary>
  /// FormSize sets the width of the four segment columns (default 50), which bounds how much room
  /// each box gets.
  /// </summary>
  private static void MapFormSize(IPAddressInputFormHandlerWindows handler, IIPAddressInputForm view)
  {
    (handler.PlatformView.Child as Grid).ColumnDefinitions[0].Width = new GridLength(view.FormSize);
    (handler.PlatformView.Child as Grid).ColumnDefinitions[2].Width = new GridLength(view.FormSize);
    (handler.PlatformView.Child as Grid).ColumnDefinitions[4].Width = new GridLength(view.FormSize);
    (handler.PlatformView.Child as Grid).ColumnDefinitions[6].Width = new GridLength(view.FormSize);
  }// MapFormSize()


  /// <summary>
  /// DotSize sets the width of the three dot columns (default 10).
  /// </summary>
  private static void MapDotSize(IPAddressInputFormHandlerWindows handler, IIPAddressInputForm view)
  {
    (handler.PlatformView.Child as Grid).ColumnDefinitions[1].Width = new GridLength(view.DotSize);
    (handler.PlatformView.Child as Grid).ColumnDefinitions[3].Width = new GridLength(view.DotSize);
    (handler.PlatformView.Child as Grid).ColumnDefinitions[5].Width = new GridLength(view.DotSize);
  }// MapDotSize()


  /// <summary>
  /// Font size applies only to the boxes; the dots keep their own size.
  /// </summary>
  private static void MapSegmentFontSize(IPAddressInputFormHandlerWindows handler, IIPAddressInputForm view)
  {
    (((handler.PlatformView.Child as Grid).Children[0] as Grid).Children[0] as TextBox).FontSize = view.SegmentFontSize;
    (((handler.PlatformView.Child as Grid).Children[2] as Grid).Children[0] as TextBox).FontSize = view.SegmentFontSize;
    (((handler.PlatformView.Child as Grid).Children[4] as Grid).Children[0] as TextBox).FontSize = view.SegmentFontSize;
    (((handler.PlatformView.Child as Grid).Children[6] as Grid).Children[0] as TextBox).FontSize = view.SegmentFontSize;
  }// MapSegmentFontSize()


  /// <summary>
  /// Sets each box's fixed Height; with MinHeight 0 from creation, small values are honoured.
  /// </summary>
  private static void MapSegmentHeightSize(IPAddressInputFormHandlerWindows handler, IIPAddressInputForm view)
  {
    (((handler.PlatformView.Child as Grid).Children[0] as Grid).Children[0] as TextBox).Height = view.SegmentHeight;
    (((handler.PlatformView.Child as Grid).Children[2] as Grid).Children[0] as TextBox).Height = view.SegmentHeight;
    (((handler.PlatformView.Child as Grid).Children[4] as Grid).Children[0] as TextBox).Height = view.SegmentHeight;
    (((handler.PlatformView.Child as Grid).Children[6] as Grid).Children[0] as TextBox).Height = view.SegmentHeight;
  }// MapSegmentHeightSize()


  /// <summary>
  /// Sets each box's own Width, separately from the column width set by MapFormSize.
  /// </summary>
  private static void MapSegmentWidthSize(IPAddressInputFormHandlerWindows handler, IIPAddressInputForm view)
  {
    (((handler.PlatformView.Child as Grid).Children[0] as Grid).Children[0] as TextBox).Width = view.SegmentWidth;
    (((handler.PlatformView.Child as Grid).Children[2] as Grid).Children[0] as TextBox).Width = view.SegmentWidth;
    (((handler.PlatformView.Child as Grid).Children[4] as Grid).Children[0] as TextBox).Width = view.SegmentWidth;
    (((handler.PlatformView.Child as Grid).Children[6] as Grid).Children[0] as TextBox).Width = view.SegmentWidth;
  }// MapSegmentWidthSize()


  /// <summary>
  /// SegmentPadding is applied uniformly on all four sides of each box.
  /// </summary>
  private static void MapSegmentPaddingSize(IPAddressInputFormHandlerWindows handler, IIPAddressInputForm view)
  {
    (((handler.PlatformView.Child as Grid).Children[0] as Grid).Children[0] as TextBox).Padding = new Microsoft.UI.Xaml.Thickness(view.SegmentPadding);
    (((handler.PlatformView.Child as Grid).Children[2] as Grid).Children[0] as TextBox).Padding = new Microsoft.UI.Xaml.Thickness(view.SegmentPadding);
    (((handler.PlatformView.Child as Grid).Children[4] as Grid).Children[0] as TextBox).Padding = new Microsoft.UI.Xaml.Thickness(view.SegmentPadding);
    (((handler.PlatformView.Child as Grid).Children[6] as Grid).Children[0] as TextBox).Padding = new Microsoft.UI.Xaml.Thickness(view.SegmentPadding);
  }// MapSegmentPaddingSize()

  #endregion //  Mapper


  #region CommandMapper
  
  /// <summary>
  /// Chains to ViewHandler.ViewCommandMapper and adds no commands of its own.
  /// </summary>
  public static CommandMapper<IIPAddressInputForm, IPAddressInputFormHandlerWindows> CommandMapper = new(ViewHandler.ViewCommandMapper)
  {
  };// CommandMapper

  #endregion// CommandMapper
}// class IPAddressInputFormHandlerWindows
