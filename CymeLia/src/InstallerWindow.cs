/*
 * Runs a setup wizard window that installs or removes a plugin through InstallEngine, using page
 * numbers for welcome (0), scope options (1), review (2), progress (3), completion (4) and error
 * (5). ShowStep rebuilds the body panel for a page and resets the footer buttons, while NextClick
 * and the Back handler choose the next page; uninstall mode skips the options page. The install or
 * removal runs on a thread pool task, and its progress comes back through Progress<T>. The running
 * flag and a CancellationTokenSource tie the Cancel button, the Escape key and window closing to
 * that run. Footer buttons scale on hover and press, and Capture, TestFeedback and TestWizard
 * render pages to PNG files and drive the wizard end to end as a self-test.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Markup;

namespace CymeLia {
    /// <summary>
    /// Wizard window whose whole visual tree comes from the Layout XAML string. The fields below
    /// hold the named parts of that tree together with the wizard's page state.
    /// </summary>
    public sealed class InstallerWindow : Window {
   /// <summary>
   /// These must match the Width and Height of the root Grid in Layout, because CaptureSurface
   /// measures and renders the surface at exactly this size, independent of the window.
   /// </summary>
   const double SurfaceWidth = 688, SurfaceHeight = 436;
   /// <summary>
   /// Parsed once by Build, and its named elements are fetched with FindName. Each button's Chrome
   /// grid carries the ScaleTransform that SetButtonFeedback animates. Chrome is not hit-testable,
   /// so scaling never changes the click area, which the outer transparent border widens. The
   /// blurred VisualBrush copies the Backdrop region under the right-hand pane: the viewbox origin
   /// 211,11 is margin 11 plus column width 200, and its size 466x414 is 688-22-200 by 436-22.
   /// </summary>
   const string Layout = @"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Width='688' Height='436' UseLayoutRounding='True' Background='#F5F8FC'>
 <Grid.Resources>
  <LinearGradientBrush x:Key='ButtonFocusGlass' StartPoint='0,0' EndPoint='0,1'><GradientStop Color='#FFFFFFFF'/><GradientStop Color='#C5E2FF' Offset='.18'/><GradientStop Color='#A9CFFF' Offset='.72'/><GradientStop Color='#D9EDFF' Offset='1'/></LinearGradientBrush>
  <LinearGradientBrush x:Key='PrimaryFocusGlass' StartPoint='0,0' EndPoint='0,1'><GradientStop Color='#C8E8FF'/><GradientStop Color='#397EDD' Offset='.16'/><GradientStop Color='#0644A6' Offset='.42'/><GradientStop Color='#063B96' Offset='.74'/><GradientStop Color='#619EED' Offset='1'/></LinearGradientBrush>
  <Style TargetType='Button'>
   <Setter Property='FontSize' Value='13'/><Setter Property='FontWeight' Value='SemiBold'/><Setter Property='Foreground' Value='#203B59'/>
   <Setter Property='MinWidth' Value='70'/><Setter Property='Height' Value='36'/><Setter Property='Padding' Value='5,0'/><Setter Property='Cursor' Value='Hand'/>
   <Setter Property='Background'><Setter.Value><LinearGradientBrush StartPoint='0,0' EndPoint='0,1'><GradientStop Color='#FCFFFFFF'/><GradientStop Color='#F2E9F3FF' Offset='.16'/><GradientStop Color='#F2E9F3FF' Offset='.84'/><GradientStop Color='#E0CDE6FB' Offset='1'/></LinearGradientBrush></Setter.Value></Setter>
   <Setter Property='BorderBrush' Value='#829BB5'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
    <Grid Background='Transparent'>
     <Border Background='Transparent' Margin='-3,-2' CornerRadius='21'/>
     <Grid x:Name='Chrome' IsHitTestVisible='False' RenderTransformOrigin='.5,.5' UseLayoutRounding='False' SnapsToDevicePixels='False' TextOptions.TextRenderingMode='Grayscale' RenderOptions.BitmapScalingMode='HighQuality'>
      <Grid.CacheMode><BitmapCache RenderAtScale='2' EnableClearType='False' SnapsToDevicePixels='False'/></Grid.CacheMode><Grid.RenderTransform><ScaleTransform/></Grid.RenderTransform>
      <Border Margin='0,1,0,-1' CornerRadius='18' Background='#30274E74'/>
      <Border x:Name='Surface' CornerRadius='18' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1'/>
      <Border Margin='1' CornerRadius='17' BorderBrush='#54FFFFFF' BorderThickness='1'/>
      <ContentPresenter x:Name='Caption' HorizontalAlignment='Center' VerticalAlignment='Center' RecognizesAccessKey='True' TextOptions.TextFormattingMode='Ideal'/>
     </Grid>
    </Grid>
    <ControlTemplate.Triggers>
     <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Surface' Property='Background' Value='{StaticResource ButtonFocusGlass}'/></Trigger>
     <MultiTrigger><MultiTrigger.Conditions><Condition Property='IsKeyboardFocused' Value='True'/><Condition Property='Tag' Value='Primary'/></MultiTrigger.Conditions><Setter TargetName='Surface' Property='Background' Value='{StaticResource PrimaryFocusGlass}'/></MultiTrigger>
     <Trigger Property='IsEnabled' Value='False'><Setter TargetName='Chrome' Property='Opacity' Value='.48'/></Trigger>
    </ControlTemplate.Triggers>
   </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style TargetType='RadioButton'>
   <Setter Property='Cursor' Value='Hand'/><Setter Property='Height' Value='49'/><Setter Property='Foreground' Value='#112E50'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='RadioButton'>
    <Border x:Name='Choice' Background='Transparent' CornerRadius='11'>
     <Grid Margin='12,0'><Grid.ColumnDefinitions><ColumnDefinition Width='24'/><ColumnDefinition Width='10'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>
      <Grid Width='24' Height='24' HorizontalAlignment='Center' VerticalAlignment='Center'>
       <Ellipse x:Name='Ring' Width='16' Height='16' Fill='#ECFFFFFF' Stroke='#70859A' StrokeThickness='1'/>
       <Ellipse x:Name='Dot' Width='8' Height='8' Fill='#145AB9' Visibility='Hidden'/>
      </Grid>
      <StackPanel Grid.Column='2' VerticalAlignment='Center'>
       <ContentPresenter TextElement.FontSize='14' TextElement.FontWeight='SemiBold'/>
       <TextBlock Text='{TemplateBinding Tag}' FontSize='12' Foreground='#435C76'/>
      </StackPanel>
     </Grid>
    </Border>
    <ControlTemplate.Triggers>
     <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Choice' Property='Background' Value='#55FFFFFF'/></Trigger>
     <Trigger Property='IsChecked' Value='True'><Setter TargetName='Choice' Property='Background' Value='#68C5E1FF'/><Setter TargetName='Ring' Property='Stroke' Value='#1456A7'/><Setter TargetName='Ring' Property='StrokeThickness' Value='1.5'/><Setter TargetName='Dot' Property='Visibility' Value='Visible'/></Trigger>
     <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Choice' Property='Background' Value='#B8C7E2FF'/><Setter TargetName='Ring' Property='Fill' Value='#DCEEFF'/></Trigger>
    </ControlTemplate.Triggers>
   </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style TargetType='ProgressBar'><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ProgressBar'>
   <Grid x:Name='PART_Track'><Border CornerRadius='6' Background='#C7D9EB' BorderThickness='1' BorderBrush='#B2C9DF'/>
    <Border x:Name='PART_Indicator' HorizontalAlignment='Left' CornerRadius='6'><Border.Background><LinearGradientBrush StartPoint='0,0' EndPoint='0,1'><GradientStop Color='#287ACC'/><GradientStop Offset='1' Color='#105BB2'/></LinearGradientBrush></Border.Background></Border>
   </Grid>
  </ControlTemplate></Setter.Value></Setter></Style>
  <Style TargetType='TextBox'><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='TextBox'><Border Background='{TemplateBinding Background}' BorderThickness='1' BorderBrush='#628098B4' CornerRadius='9' Padding='{TemplateBinding Padding}'><ScrollViewer x:Name='PART_ContentHost' Focusable='False'/></Border></ControlTemplate></Setter.Value></Setter></Style>
 </Grid.Resources>
 <Grid>
  <Grid.Clip><RectangleGeometry Rect='0,0,688,436' RadiusX='21' RadiusY='21'/></Grid.Clip>
  <Grid x:Name='Backdrop' IsHitTestVisible='False' ClipToBounds='True'>
   <Grid.Background><LinearGradientBrush StartPoint='.15,0' EndPoint='.88,1'><GradientStop Color='#FBFDFF'/><GradientStop Color='#F5FAFF' Offset='.22'/><GradientStop Color='#ACDDFF' Offset='.5'/><GradientStop Color='#279EFF' Offset='.76'/><GradientStop Color='#0045DE' Offset='1'/></LinearGradientBrush></Grid.Background>
   <Canvas x:Name='Light'><Canvas.RenderTransform><TranslateTransform/></Canvas.RenderTransform>
    <Path Data='M -120,556 C 72,270 342,78 824,-6' Stroke='#6290B5D7' StrokeThickness='13'><Path.Effect><BlurEffect Radius='14'/></Path.Effect></Path>
    <Path Data='M -120,556 C 72,270 342,78 824,-6' Stroke='#EAFBFFFF' StrokeThickness='3'/>
    <Path Data='M -118,565 C 74,279 344,87 826,3' Stroke='#B8E0F4FF' StrokeThickness='13'><Path.Effect><BlurEffect Radius='9'/></Path.Effect></Path>
    <Path Data='M 244,555 C 401,359 674,261 835,318' Stroke='#8999BFDF' StrokeThickness='13'><Path.Effect><BlurEffect Radius='14'/></Path.Effect></Path>
    <Path Data='M 244,555 C 401,359 674,261 835,318' Stroke='#E8F5FFFF' StrokeThickness='2'/>
   </Canvas>
  </Grid>
  <Grid Margin='11'><Grid.ColumnDefinitions><ColumnDefinition Width='200'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>
   <Grid Margin='15,16,12,12'><Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='*'/><RowDefinition Height='Auto'/></Grid.RowDefinitions>
    <TextBlock Text='Example Studio' FontSize='15' FontWeight='SemiBold' Foreground='#112E50'/>
    <StackPanel Grid.Row='1' VerticalAlignment='Center'><Image x:Name='Logo' Width='146' Height='146' Stretch='Uniform' HorizontalAlignment='Left' Margin='-2,0,0,13'/><TextBlock x:Name='ProductTitle' FontSize='29' FontWeight='SemiBold' Foreground='#112E50' TextWrapping='Wrap' LineHeight='31' LineStackingStrategy='BlockLineHeight'/><TextBlock x:Name='ProductVersion' FontSize='12' Foreground='#3F5874' Margin='0,7,0,0'/></StackPanel>
    <TextBlock Grid.Row='2' Text='After Effects 2025+' FontSize='12' Foreground='#3F5874'/>
   </Grid>
   <Grid Grid.Column='1'>
    <Border Margin='0,2,0,-2' CornerRadius='16' Background='#2240648B'/>
    <Grid IsHitTestVisible='False'><Grid.Clip><RectangleGeometry Rect='0,0,466,414' RadiusX='16' RadiusY='16'/></Grid.Clip>
     <Rectangle><Rectangle.Fill><VisualBrush Visual='{Binding ElementName=Backdrop}' ViewboxUnits='Absolute' Viewbox='211,11,466,414' Stretch='Fill'/></Rectangle.Fill><Rectangle.Effect><BlurEffect Radius='7'/></Rectangle.Effect></Rectangle>
    </Grid>
    <Border CornerRadius='16' BorderThickness='1' BorderBrush='#E6FFFFFF'><Border.Background><LinearGradientBrush StartPoint='0,0' EndPoint='1,1'><GradientStop Color='#ACFFFFFF'/><GradientStop Offset='.45' Color='#9AF5FBFF'/><GradientStop Offset='1' Color='#4DDCEBFF'/></LinearGradientBrush></Border.Background></Border>
    <Border CornerRadius='15' Margin='1' BorderBrush='#77FFFFFF' BorderThickness='1,1,1,0' IsHitTestVisible='False'/>
    <Grid Margin='23,21,23,14'><Grid.RowDefinitions><RowDefinition Height='16'/><RowDefinition Height='Auto'/><RowDefinition Height='*'/><RowDefinition Height='52'/></Grid.RowDefinitions>
     <Grid><TextBlock x:Name='Steps' FontSize='11' FontWeight='SemiBold' Foreground='#435C76'/><StackPanel x:Name='Meter' Orientation='Horizontal' HorizontalAlignment='Right' VerticalAlignment='Center'/></Grid>
     <StackPanel Grid.Row='1' Margin='0,10,0,0'><TextBlock x:Name='Heading' FontSize='29' FontWeight='SemiBold' Foreground='#112E50' TextWrapping='Wrap'/><TextBlock x:Name='Subtitle' FontSize='13' Foreground='#435C76' TextWrapping='Wrap' Margin='0,4,0,0'/></StackPanel>
     <ScrollViewer Grid.Row='2' VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled' Margin='0,15,0,10'><StackPanel x:Name='Body'/></ScrollViewer>
     <Grid x:Name='Footer' Grid.Row='3'><Border x:Name='Divider' Height='1' Background='#42849AB5' VerticalAlignment='Top'/>
      <Grid VerticalAlignment='Bottom' Height='40'><Grid.ColumnDefinitions><ColumnDefinition Width='Auto'/><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>
       <Button x:Name='Cancel' Content='Cancel' Grid.Column='0' VerticalAlignment='Center'/>
       <Button x:Name='Back' Content='Back' Grid.Column='2' VerticalAlignment='Center' Margin='0,0,8,0'/>
       <Button x:Name='Next' Tag='Primary' Content='Continue' Grid.Column='3' VerticalAlignment='Center' Foreground='White' BorderBrush='#275F9A' Width='98'><Button.Background><LinearGradientBrush StartPoint='0,0' EndPoint='0,1'><GradientStop Color='#C8E8FF'/><GradientStop Color='#4B99EB' Offset='.16'/><GradientStop Color='#095CC5' Offset='.42'/><GradientStop Color='#064EAE' Offset='.74'/><GradientStop Color='#70B4F4' Offset='1'/></LinearGradientBrush></Button.Background></Button>
      </Grid>
     </Grid>
    </Grid>
   </Grid>
  </Grid>
 </Grid>
 <Border CornerRadius='21' BorderThickness='1' BorderBrush='#A8BBD1' IsHitTestVisible='False'/>
</Grid>";
   /// <summary>
   /// One light-canvas offset per page number 0 to 5, indexed directly by MoveBackground. ShowStep
   /// therefore only accepts page values in that range.
   /// </summary>
   static readonly Point[] PageOffsets = { new Point(-34,25), new Point(0,0), new Point(22,-21), new Point(43,-42), new Point(15,-48), new Point(-15,-18) };
      /// <summary>
      /// Controls looked up from the layout once in Build; progress and status are created anew
      /// each time page 3 is shown.
      /// </summary>
      Grid surface; StackPanel body; TextBlock steps, heading, subtitle, status; Button back, next, cancel; ProgressBar progress;
      /// <summary>
      /// step is the page currently shown. running is true only while the engine task is in flight.
      /// done is true only on page 4. preview skips the elevation relaunch. mine and everyone are
      /// recreated every time page 1 is built.
      /// </summary>
      InstallEngine engine; int step; bool running, done, uninstall, preview; CancellationTokenSource cancellation; RadioButton mine, everyone;
      /// <summary>
      /// destination is rebuilt by Destination() on pages 1 and 2, so ChangeScope updates whichever
      /// box was built last. errorMessage is the text page 5 shows, falling back to a default when
      /// null.
      /// </summary>
      TextBox destination; string errorMessage; readonly Brush ink = new SolidColorBrush(Color.FromRgb(19,43,76));
      /// <summary>
      /// recentlyPressed and pressTime record the last button press for Activate's hold delay.
      /// heldFace is the button kept in its pressed pose during that delay, and it blocks other
      /// activations meanwhile.
      /// </summary>
      StackPanel meter; Canvas light; Button recentlyPressed, heldFace; readonly Stopwatch pressTime = new Stopwatch();
    
      /// <summary>
      /// uninstall must be assigned before Build, because Build reads it to decide how many meter
      /// segments to create.
      /// </summary>
      public InstallerWindow(bool allUsers, bool remove, bool previewMode) {
          engine = new InstallEngine { AllUsers = allUsers }; uninstall = remove; preview = previewMode;
          Title = "Example Studio — Quantum TextMotion Lite Setup";
          Width = 704; Height = 476; MinWidth = 536; MinHeight = 380; ResizeMode = ResizeMode.CanMinimize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
          Background = Brushes.White;
          FontFamily = new FontFamily("Segoe UI");
          // Shrinks the window to fit the work area with a 32-pixel margin. The minimum sizes are
          // then lowered so they never exceed the size; the Viewbox scales the fixed 688x436
          // surface down to whatever space remains.
          Rect area = SystemParameters.WorkArea;
          Width = Math.Min(Width, area.Width - 32); Height = Math.Min(Height, area.Height - 32);
          MinWidth = Math.Min(MinWidth, Width); MinHeight = Math.Min(MinHeight, Height);
          // OnLoad reads the whole image before the stream is disposed at the end of the using
          // block. Freeze makes the bitmap immutable.
          using (Stream source = InstallEngine.Resource("logo.png")) { var bmp = new BitmapImage(); bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = source; bmp.EndInit(); bmp.Freeze(); Icon = bmp; }
          Build();
          // Closing is vetoed while a run is in progress; see ClosingWindow.
          Closing += ClosingWindow;
          // ShowStep(0) below runs before the window is visible, so its deferred focus at the end
          // is skipped. Loaded supplies the initial focus instead.
          Loaded += delegate { FocusStep(); };
          ShowStep(0);
   }
        void Build() {
   // The parsed root Grid becomes the surface. DownOnly means the Viewbox shrinks it when the
   // window is smaller than 688x436 but never enlarges it.
   surface = (Grid)XamlReader.Parse(Layout);
   Content = new Viewbox { Child = surface, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
   body = (StackPanel)surface.FindName("Body"); steps = (TextBlock)surface.FindName("Steps"); heading = (TextBlock)surface.FindName("Heading"); subtitle = (TextBlock)surface.FindName("Subtitle");
   back = (Button)surface.FindName("Back"); next = (Button)surface.FindName("Next"); cancel = (Button)surface.FindName("Cancel");
   // Decodes at 438 pixels wide, three times the 146-pixel display width, so high-quality
   // downscaling keeps the logo sharp.
   using (Stream source = InstallEngine.Resource("logo.png")) { var bmp = new BitmapImage(); bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.DecodePixelWidth = 438; bmp.StreamSource = source; bmp.EndInit(); bmp.Freeze(); var logo = (Image)surface.FindName("Logo"); RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality); logo.Source = bmp; }
   ((TextBlock)surface.FindName("ProductTitle")).Text = "Quantum TextMotion Lite".Replace("Quantum ", "Quantum\n");
   ((TextBlock)surface.FindName("ProductVersion")).Text = "Version 1.0";
   // meter holds the step indicator segments. light is the canvas whose TranslateTransform
   // MoveBackground animates.
   meter = (StackPanel)surface.FindName("Meter"); light = (Canvas)surface.FindName("Light");
   // Three segments in uninstall mode, four for install, matching the "of 3" and "of 4" step
   // labels; ShowStep colours them.
   for (int i = 0; i < (uninstall ? 3 : 4); i++) meter.Children.Add(new Border { Width = 13, Height = 3, CornerRadius = new CornerRadius(1.5), Margin = new Thickness(3,0,0,0) });
   foreach (Button button in new[] { back, next, cancel }) WireFeedback(button);
   // Marks Next as the default button, so Enter activates Next when the focused element does not
   // handle Enter itself.
   next.IsDefault = true;
   // Escape triggers Cancel whenever it is shown and enabled, which also cancels a running task.
   // Otherwise it closes only on the completion page. The key is swallowed in every case.
   PreviewKeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { if (cancel.Visibility == Visibility.Visible && cancel.IsEnabled) cancel.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); else if (done) Close(); e.Handled = true; } };
   PreviewKeyDown += delegate(object sender, KeyEventArgs e) {
    // Records the press of the button Enter will activate, so Activate can hold its pressed pose.
    // Repeats are ignored so holding Enter does not keep restarting the timer.
    if (e.Key == Key.Return && !e.IsRepeat) { var button = Keyboard.FocusedElement as Button ?? next; if (button.IsEnabled && button.IsVisible) RecordPress(button); }
   };
        // Every footer action goes through Activate, so a click arriving within 96 ms of its press
        // waits out the press animation first.
        next.Click += async delegate(object sender, RoutedEventArgs e) { await Activate(next, () => NextClick(sender, e)); };
        // In uninstall mode Back always returns to welcome, because there is no options page. From
        // the error page it returns to options. Otherwise it goes one page back, clamped at 0: for
        // example, page 2 returns to page 1.
        back.Click += async delegate { await Activate(back, () => ShowStep(uninstall ? 0 : step == 5 ? 1 : Math.Max(0, step - 1))); };
        // While running, Cancel only signals the token and disables itself; the page changes when
        // the engine task ends with OperationCanceledException. Otherwise Cancel closes the
        // window.
        cancel.Click += async delegate { if (running) { cancellation.Cancel(); cancel.IsEnabled = false; cancel.Content = "Cancelling…"; } else await Activate(cancel, Close); };
  }
  /// <summary>
  /// On the options page, focuses whichever scope choice matches engine.AllUsers; otherwise it
  /// falls back to Next, then to Cancel, skipping any that are hidden or disabled.
  /// </summary>
  void FocusStep() {
   if (step == 1 && mine != null) (engine.AllUsers ? everyone : mine).Focus();
   else if (next.IsVisible && next.IsEnabled) next.Focus();
   else if (cancel.IsVisible && cancel.IsEnabled) cancel.Focus();
  }
  /// <summary>
  /// destination is null until Destination() has run once. When it exists, its text is refreshed
  /// from engine.Target after the scope change.
  /// </summary>
  void ChangeScope(bool allUsers) { engine.AllUsers = allUsers; if (destination != null) destination.Text = engine.Target; }
  /// <summary>
  /// With exactly two choices, any arrow key moves to the other one. Marking the key handled keeps
  /// the RadioButton's own arrow navigation from also moving focus.
  /// </summary>
  void ScopeKey(object sender, KeyEventArgs e) {
   if (e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Left && e.Key != Key.Right) return;
   RadioButton other = sender == mine ? everyone : mine; other.IsChecked = true; other.Focus(); e.Handled = true;
  }
  /// <summary>
  /// Attaches scale feedback and press recording to a footer button. Mouse-down and a non-repeated
  /// Space both count as a press, because either can lead to a Click.
  /// </summary>
  void WireFeedback(Button button) {
   button.PreviewMouseLeftButtonDown += delegate { RecordPress(button); };
   button.PreviewKeyDown += delegate(object o, KeyEventArgs e) { if (e.Key == Key.Space && !e.IsRepeat) RecordPress(button); };
   // Mouse events promoted from touch or pen carry a StylusDevice, so those do not apply the hover
   // scale.
   button.MouseEnter += delegate(object o, MouseEventArgs e) { if (e.StylusDevice == null) SetButtonFeedback(button, true, button.IsPressed, true); };
   button.MouseLeave += delegate { SetButtonFeedback(button, false, false, true); };
   // IsPressed has no change event on Button, so a property descriptor watches it to switch
   // between the pressed and hover poses.
   DependencyPropertyDescriptor.FromProperty(ButtonBase.IsPressedProperty, typeof(Button)).AddValueChanged(button, delegate { SetButtonFeedback(button, button.IsMouseOver, button.IsPressed, true); });
   // Enabling or disabling resets the button to scale 1 without animation.
   button.IsEnabledChanged += delegate { SetButtonFeedback(button, false, false, false); };
  }
  void RecordPress(Button button) { recentlyPressed = button; pressTime.Restart(); }
  /// <summary>
  /// Runs action, possibly after holding the pressed pose. The delay applies only when this same
  /// button was the last one pressed: a click 30 ms after mouse-down waits 66 ms, one after 120 ms
  /// waits 0. Clicks raised by RaiseEvent have no recorded press, so their action runs
  /// synchronously.
  /// </summary>
  async Task Activate(Button button, Action action) {
   // While another button is held, further activations are dropped rather than queued.
   if (heldFace != null) return;
   int delay = ReferenceEquals(recentlyPressed, button) ? (int)Math.Max(0, 96 - pressTime.ElapsedMilliseconds) : 0;
   // Clears the press so a later click without a new press gets no delay.
   recentlyPressed = null;
   if (delay > 0 && SystemParameters.ClientAreaAnimation) {
    // Captures the page so a page change during the wait cancels the action.
    heldFace = button; int wizardStep = step;
    SetButtonFeedback(button, false, true, true);
    await Task.Delay(delay);
    heldFace = null;
    // Drops the action if the window closed, the page changed, or the button was hidden or
    // disabled during the delay.
    if (!IsVisible || wizardStep != step || !button.IsEnabled || !button.IsVisible) return;
    SetButtonFeedback(button, button.IsMouseOver, false, true);
   }
   action();
  }
  /// <summary>
  /// Sets a button's scale to 0.95 when pressed or held, 1.05 when hovered, and 1 otherwise. When
  /// animate is false, the button is disabled or client-area animation is off, it snaps to 1. It
  /// returns the running clock, or null when nothing is animated.
  /// </summary>
  AnimationClock SetButtonFeedback(Button button, bool hover, bool pressed, bool animate) {
   // Forces the template to be applied so Chrome can be found even before the button has been
   // rendered.
   button.ApplyTemplate();
   Grid chrome = (Grid)button.Template.FindName("Chrome", button);
   ScaleTransform scale = (ScaleTransform)chrome.RenderTransform;
   // A cached resource transform is frozen; promote it before animating.
   if (scale.IsFrozen) { scale = scale.Clone(); chrome.RenderTransform = scale; }
   bool motion = animate && button.IsEnabled && SystemParameters.ClientAreaAnimation;
   // A button held by Activate stays pressed whatever the mouse state says.
   pressed = pressed || ReferenceEquals(heldFace, button);
   double final = !motion ? 1 : pressed ? .95 : hover ? 1.05 : 1;
   // Capture before clearing animation so interruptions start from the last
   // rendered scale.
   double original = scale.ScaleX;
   scale.ApplyAnimationClock(ScaleTransform.ScaleXProperty, null);
   scale.ApplyAnimationClock(ScaleTransform.ScaleYProperty, null);
   // The base value is set to the target, so when the FillBehavior.Stop animation ends the
   // property falls back to this same value with no visible jump.
   scale.ScaleX = scale.ScaleY = final;
   // No animation when motion is off or the scale is already at the target.
   if (!motion || Math.Abs(original - final) < .00001) return null;
   // A press settles in 75 ms and a hover or release in 150 ms. TestFeedback waits 190 ms to read
   // the settled value.
   TimeSpan duration = TimeSpan.FromMilliseconds(pressed ? 75 : 150);
   var scaleAnimation = new DoubleAnimationUsingKeyFrames { Duration = duration, FillBehavior = FillBehavior.Stop };
   scaleAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(original, KeyTime.FromTimeSpan(TimeSpan.Zero)));
   // An ease-out spline from the captured scale to the target. The first keyframe restarts an
   // interrupted animation from where it was.
   scaleAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(final, KeyTime.FromTimeSpan(duration), new KeySpline(.2,.7,.3,1)));
   AnimationClock clock = scaleAnimation.CreateClock();
   // One clock drives both axes so the button scales uniformly.
   scale.ApplyAnimationClock(ScaleTransform.ScaleXProperty, clock);
   scale.ApplyAnimationClock(ScaleTransform.ScaleYProperty, clock);
   return clock;
  }
  /// <summary>
  /// Slides the background light canvas to the offset for the given page.
  /// </summary>
  void MoveBackground(int page) {
   // These ordered Bezier curves belong to one continuous light source.
   // Each page advances along them; motion never drops, rotates, or restarts
   // from an unrelated pose.
   Point target = PageOffsets[page];
   TranslateTransform transform = (TranslateTransform)light.RenderTransform;
   // A frozen transform cannot be animated, so it is replaced by a modifiable clone.
   if (transform.IsFrozen) { transform = transform.Clone(); light.RenderTransform = transform; }
   // Reading X and Y during an animation returns the animated values, so a new move starts from
   // the current on-screen position.
   Point from = new Point(transform.X, transform.Y);
   transform.BeginAnimation(TranslateTransform.XProperty, null);
   transform.BeginAnimation(TranslateTransform.YProperty, null);
   // Sets the base value first, so the snap case and the end of the FillBehavior.Stop animation
   // both leave the canvas at the target.
   transform.X = target.X; transform.Y = target.Y;
   // Before the window is shown, for example during the constructor's ShowStep(0), the canvas
   // jumps straight to its offset. It also jumps when client-area animation is disabled.
   if (!IsVisible || !SystemParameters.ClientAreaAnimation) return;
   var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
   // For example, going from page 0 to page 1 moves the canvas from (-34,25) to (0,0) over 560 ms
   // with a cubic ease-out.
   transform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(from.X, target.X, TimeSpan.FromMilliseconds(560)) { EasingFunction = ease, FillBehavior = FillBehavior.Stop });
   transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(from.Y, target.Y, TimeSpan.FromMilliseconds(560)) { EasingFunction = ease, FillBehavior = FillBehavior.Stop });
  }
  
  /// <summary>
  /// Wrapping text in the shared ink colour, with line height 1.55 times the font size; 13 gives
  /// 20.15.
  /// </summary>
  TextBlock Text(string value, double size=13){ return new TextBlock{ Text=value, FontSize=size, Foreground=ink, TextWrapping=TextWrapping.Wrap, LineHeight=size*1.55}; }
  /// <summary>
  /// Adds a semibold 14-point title and a muted 13-point detail to the body, with 14 units of space
  /// below the detail.
  /// </summary>
  void Note(string title,string detail){ var t=Text(title,14); t.FontWeight=FontWeights.SemiBold; body.Children.Add(t); var d=Text(detail,13); d.Foreground=new SolidColorBrush(Color.FromRgb(69,96,128)); d.Margin=new Thickness(0,5,0,14); body.Children.Add(d); }
        /// <summary>
        /// Adds a read-only folder box showing engine.Target. It is kept in the destination field
        /// so ChangeScope can update it in place. MaxHeight 72 makes long paths scroll instead of
        /// growing the page.
        /// </summary>
        void Destination() {
   var title=Text("Installation folder",13); title.FontWeight=FontWeights.SemiBold; title.Margin=new Thickness(0,14,0,6); body.Children.Add(title);
   destination=new TextBox{Text=engine.Target,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,FontSize=12,Foreground=ink,Background=new SolidColorBrush(Color.FromArgb(180,255,255,255)),BorderBrush=new SolidColorBrush(Color.FromRgb(185,206,230)),BorderThickness=new Thickness(1),Padding=new Thickness(9,7,9,7),MaxHeight=72,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
   body.Children.Add(destination);
  }
  /// <summary>
  /// Shows a page by moving the background, updating the meter and step label, and rebuilding the
  /// body. It also resets the footer buttons and queues focus, and callers pass only 0 to 5.
  /// </summary>
  public void ShowStep(int value) {
   MoveBackground(value);
   // The meter is hidden on the completion and error pages.
   meter.Visibility = value >= 4 ? Visibility.Hidden : Visibility.Visible;
   // Uninstall mode has no options page, so pages 2 and 3 map to segments 1 and 2. Segments up to
   // current are blue: install review (2) fills three of four, uninstall review fills two of
   // three.
   int current = uninstall && value >= 2 ? value - 1 : value;
   for (int i = 0; i < meter.Children.Count; i++) ((Border)meter.Children[i]).Background = new SolidColorBrush(i <= current ? Color.FromRgb(25,104,191) : Color.FromRgb(172,189,206));
   // done is true only on page 4, which turns Next into Finish in NextClick. The body is cleared
   // so each page rebuilds its own controls.
   step=value; done=value==4; body.Children.Clear(); back.Visibility=value==1||value==2?Visibility.Visible:Visibility.Hidden;
   // Undoes changes a running page may have made, such as a disabled Cancel labelled
   // "Cancelling…".
   next.IsEnabled=true; cancel.IsEnabled=true; cancel.Visibility=Visibility.Visible; cancel.Content="Cancel";
   next.Visibility=Visibility.Visible;
   steps.Visibility = value >= 4 ? Visibility.Hidden : Visibility.Visible;
            // Uninstall numbers pages 0, 2 and 3 as steps 1 to 3. In install mode any value past 2
            // falls to the last label; the label is hidden for 4 and 5, so it is only seen on page
            // 3.
            steps.Text = uninstall ? value == 3 ? "Step 3 of 3 · Removing" : value == 2 ? "Step 2 of 3 · Review" : "Step 1 of 3 · Welcome"
    : value == 2 ? "Step 3 of 4 · Review" : value == 1 ? "Step 2 of 4 · Options" : value == 0 ? "Step 1 of 4 · Welcome" : "Step 4 of 4 · Installing";
   if (value==0) {heading.Text=uninstall?"Remove plugin?":"Welcome";subtitle.Text=uninstall?"Remove Quantum TextMotion Lite from After Effects.":"Install Quantum TextMotion Lite.";Note("Before you begin","Save your work and close After Effects.");next.Content=uninstall?"Review":"Continue";}
   else if (value==1) {
    heading.Text="Install for";
    subtitle.Text="Choose who can use the plugin.";
    // Each visit builds new choices whose checked state comes from engine.AllUsers. The shared
    // GroupName keeps the two mutually exclusive.
    mine=new RadioButton{Content="Just me",IsChecked=!engine.AllUsers,GroupName="Scope"};
    everyone=new RadioButton{Content="Everyone",IsChecked=engine.AllUsers,GroupName="Scope"};
    // The RadioButton template shows Tag as a second, smaller line under the label.
    mine.Tag="Your Windows account";
    everyone.Tag="Requires administrator approval";
    var panel=new StackPanel();
    panel.Children.Add(mine);
    // A left margin of 46 lines the separator up with the label column: 12 template margin plus 24
    // and 10 for the first two columns.
    panel.Children.Add(new Border{Height=1,Margin=new Thickness(46,0,12,0),Background=new SolidColorBrush(Color.FromArgb(66,124,153,182))});
    panel.Children.Add(everyone);
    body.Children.Add(new Border{Child=panel,CornerRadius=new CornerRadius(12),Background=new SolidColorBrush(Color.FromArgb(85,247,252,255)),BorderBrush=new SolidColorBrush(Color.FromArgb(88,131,155,184)),BorderThickness=new Thickness(1)});
    // The handlers are attached after the initial IsChecked values, so building the page does not
    // call ChangeScope.
    mine.Checked += delegate { ChangeScope(false); };
    everyone.Checked += delegate { ChangeScope(true); };
    mine.PreviewKeyDown += ScopeKey; everyone.PreviewKeyDown += ScopeKey;
    Destination(); next.Content="Review";
   }
   else if (value==2) {
    // The review page shows the chosen scope and folder. Next becomes Install or Uninstall, and
    // pressing it starts the run in NextClick.
    heading.Text=uninstall?"Ready to remove":"Ready to install"; subtitle.Text=engine.AllUsers?"For everyone on this computer.":"For your Windows account."; Destination(); var foot=Text(uninstall?"Your projects and presets are kept.":"The previous version will be backed up.",12); foot.Margin=new Thickness(0,12,0,0); body.Children.Add(foot); next.Content=uninstall?"Uninstall":"Install"; }
   else if (value==3) {
    heading.Text=uninstall?"Removing…":"Installing…";
    subtitle.Text="This should only take a moment.";
    // NextClick's progress callback writes to progress and status, so this page must exist before
    // the first report arrives.
    progress=new ProgressBar{Minimum=0,Maximum=100,Height=12,Foreground=new SolidColorBrush(Color.FromRgb(21,121,236)),Background=new SolidColorBrush(Color.FromRgb(204,224,248)),BorderThickness=new Thickness(0),Margin=new Thickness(0,8,0,15)};
    // Next and Back are hidden while running, so only Cancel remains.
    body.Children.Add(progress); status=Text("Verifying files…"); body.Children.Add(status); next.Visibility=Visibility.Hidden; back.Visibility=Visibility.Hidden;
   } else if (value==4) {
    heading.Text=uninstall?"Plugin removed":"You’re all set"; subtitle.Text=uninstall?"Your projects and presets are kept.":"Quantum TextMotion Lite is installed.";
    if (!uninstall) Note("Open After Effects","Window → Extensions → Quantum TextMotion Lite");
    // Cancel is hidden on completion, so Escape falls through to closing the window.
    next.Content="Finish"; cancel.Visibility=Visibility.Hidden; }
   else { heading.Text="Setup paused"; subtitle.Text="Fix the issue below, then try again."; body.Children.Add(Text(errorMessage ?? "Close After Effects, then try again.")); next.Content="Try again"; back.Visibility=Visibility.Visible; }
   // Focus is deferred to Input priority so it runs after the new controls exist. It is skipped
   // before the window is shown, where Loaded handles it.
   if (IsVisible) Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(FocusStep));
        }
  /// <summary>
  /// Advances the wizard from the current page. On the review page it starts the engine run and
  /// awaits it, landing on page 4 on success or page 5 on cancellation or failure.
  /// </summary>
  async void NextClick(object sender, RoutedEventArgs args) {
   if (done) { Close(); return; }
   Action action = null;
            // Uninstall skips the options page. Retry from the error page follows the same route
            // as leaving welcome.
            if (step==0) ShowStep(uninstall?2:1);
   else if (step==1) ShowStep(2);
            else if (step==5) ShowStep(uninstall?2:1);
   else if (step==2 && !running) {
                // All-users scope needs elevation. Without it, this process relaunches itself with
                // the runas verb and arguments that reopen at review, then closes; preview mode
                // skips this check.
                if (engine.AllUsers && !InstallEngine.IsAdministrator && !preview) {
       // Do not present a half-custom wizard: restart the official elevated
       // flow. If the user declines UAC, show the error step.
       try { var info=new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,"--all-users --review"+(uninstall?" --uninstall":"")){UseShellExecute=true,Verb="runas"}; Process.Start(info); Close(); }
       catch (Win32Exception) { errorMessage="Administrator approval was cancelled. Try again, or choose Just me for a new installation."; ShowStep(5); }
       // Both outcomes end here: either the window is closed or the error page is shown.
       return;
      }
      // The token source is created before page 3 appears so Cancel, Escape and Closing can signal
      // it. running is set first so Cancel takes its cancelling branch.
      running=true; cancellation=new CancellationTokenSource(); ShowStep(3);
      // Progress<T> created on the UI thread posts its callbacks back to that thread, so the
      // page-3 controls are only touched there. Once a report reaches 70 percent, Cancel is
      // disabled for the rest of the run.
      var report=new Progress<Tuple<int,string>>(delegate(Tuple<int, string> p) { progress.Value=p.Item1; status.Text=p.Item2; if(p.Item1>=70)cancel.IsEnabled=false;});
            // Adapts the engine's (percent, text) callback to the IProgress report, and passes the
            // token so the engine can stop on Cancel.
            action = delegate { Action<int,string> report2=delegate(int p,string s){((IProgress<Tuple<int,string>>)report).Report(Tuple.Create(p,s));}; if(uninstall)engine.Uninstall(report2,cancellation.Token); else engine.Install(report2,cancellation.Token); };
            try {
                // The engine runs on the thread pool, and the await resumes on the UI thread,
                // where running is cleared and the page changes.
                await Task.Run(action);
    running=false; ShowStep(4);
   } catch (OperationCanceledException) {
    running=false;
    // The message depends on the mode and becomes page 5's body text.
    errorMessage = uninstall?"Removal was cancelled. The plugin files were kept.":"Installation was cancelled before any existing plugin files were changed.";
    ShowStep(5);
            } catch (Exception ex) { running = false; errorMessage = ex.Message; WriteLog(ex); ShowStep(5); }
   }
  }
  /// <summary>
  /// While the engine runs, closing is refused and cancellation is requested. The window stays open
  /// and shows the cancelled result once the run ends.
  /// </summary>
  void ClosingWindow(object sender, CancelEventArgs e) { if (running) { e.Cancel = true; if (cancellation != null) cancellation.Cancel(); } }
        /// <summary>
        /// Writes the exception to a timestamped file, one per second, in the user's local
        /// application data folder. Any failure while logging is swallowed so the error page still
        /// appears.
        /// </summary>
        void WriteLog(Exception e) { try { string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Example Studio","Setup Logs"); Directory.CreateDirectory(folder); File.WriteAllText(Path.Combine(folder,"com.textmotion.lite.ae-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".log"),e.ToString()); } catch {} }
  /// <summary>
  /// Renders each page 0 to 5 to PNG at 96 dpi, and again at 120 dpi (125 percent) for pages 0, 1
  /// and 5. Page 3 gets a fixed 58 percent progress value and status text.
  /// </summary>
  public void Capture(string folder) {
   Directory.CreateDirectory(folder);
   foreach (int s in new[]{0,1,2,3,4,5}) { done=false; ShowStep(s); if(s==3){progress.Value=58;status.Text="Preparing Quantum TextMotion Lite…";} CaptureSurface(folder,"step-"+s,96); if (s==0||s==1||s==5) CaptureSurface(folder,"step-"+s+"-125pct",120); }
  }
  /// <summary>
  /// Lays out the surface at its fixed 688x436 size, whatever the window size, and saves it as a
  /// PNG. At 120 dpi the bitmap is 860x545 pixels (688x436 scaled by 120/96).
  /// </summary>
  void CaptureSurface(string folder,string name,double dpi) {
   Directory.CreateDirectory(folder);
   // Render the native WPF tree at fixed Windows-style scale factors.
   surface.Measure(new Size(SurfaceWidth,SurfaceHeight));
   surface.Arrange(new Rect(0,0,SurfaceWidth,SurfaceHeight));
   surface.UpdateLayout();
   var bitmap=new RenderTargetBitmap((int)(SurfaceWidth*dpi/96),(int)(SurfaceHeight*dpi/96),dpi,dpi,PixelFormats.Pbgra32);
   bitmap.Render(surface);
   var png=new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(bitmap));
   using(var file=File.Create(Path.Combine(folder,name+".png"))) png.Save(file);
  }
  /// <summary>
  /// Checks button feedback on the options page. It verifies the settled scale for each
  /// interaction, that scaling never moves the footer, and the Chrome cache settings, saving
  /// screenshots and a per-frame CSV.
  /// </summary>
  async Task TestFeedback(string folder) {
   ShowStep(1);
   CaptureSurface(folder,"button-rest",120);
   var divider=(Border)surface.FindName("Divider"); var footer=(Grid)surface.FindName("Footer");
   // The divider position and the button and footer heights are the baseline that every later
   // check compares against.
   Point before=divider.TranslatePoint(new Point(),surface); double dividerBefore=before.Y,
    buttonHeight=next.ActualHeight, footerHeight=footer.ActualHeight;
   var chrome=(Grid)next.Template.FindName("Chrome",next); var cache=chrome.CacheMode as BitmapCache;
   // Requires the Chrome cache settings from Layout, RenderAtScale 2 with ClearType and pixel
   // snapping off, so the scaled label and surface render together.
   if (cache==null || cache.RenderAtScale!=2 || cache.EnableClearType || cache.SnapsToDevicePixels) throw new Exception("Button label and surface must share an unsnapped high-resolution cache.");
   ScaleTransform scale=(ScaleTransform)chrome.RenderTransform;
   foreach (string function in new[]{"hover","press","release","leave","keyboard"}) {
    SetButtonFeedback(next,function=="hover"||function=="release",function=="press",function!="keyboard");
    // 190 ms exceeds the longest 150 ms animation, so the scale has settled.
    await Task.Delay(190);
    surface.UpdateLayout();
    scale=(ScaleTransform)((Grid)next.Template.FindName("Chrome",next)).RenderTransform;
    // With client-area animation off, every case settles at 1. The keyboard case passes animate
    // false and also expects 1.
    double expected=SystemParameters.ClientAreaAnimation ? function=="press" ? .95 : function=="hover"||function=="release" ? 1.05 : 1 : 1;
    if (Math.Abs(scale.ScaleX-expected)>.001) throw new Exception("Button feedback failed: "+function+" "+scale.ScaleX);
    Point after=divider.TranslatePoint(new Point(),surface);
    if (Math.Abs(after.Y-dividerBefore)>.001 || next.ActualHeight!=buttonHeight || footer.ActualHeight!=footerHeight) throw new Exception("Button feedback moved the footer.");
    CaptureSurface(folder,"button-"+function,120);
   }
   // Fails if any template contains an element named FocusRing or ChoiceFocus.
   if (next.Template.FindName("FocusRing",next)!=null || mine.Template.FindName("ChoiceFocus",mine)!=null || everyone.Template.FindName("ChoiceFocus",everyone)!=null) throw new Exception("An extra keyboard focus ring remains.");
   // Applies the primary focus brush directly to check that the focus look does not resize
   // anything. ClearValue then returns the brush to the template binding.
   var glass=(Border)next.Template.FindName("Surface",next); glass.Background=(Brush)surface.Resources["PrimaryFocusGlass"];
   surface.UpdateLayout(); if (next.ActualHeight!=buttonHeight || divider.TranslatePoint(new Point(),surface).Y!=dividerBefore) throw new Exception("Focus resized the button/footer.");
   CaptureSurface(folder,"button-focus",120);
   glass.ClearValue(Border.BackgroundProperty);
   surface.UpdateLayout();
   // Samples about ten 16 ms frames per interaction. Scales are written with the invariant culture
   // so the CSV always uses a decimal point.
   var timeline=new StringBuilder("phase,frame,scale,buttonHeight,dividerY\n");
   foreach (string function in new[]{"hover","press","release","leave"}) {
    SetButtonFeedback(next,function=="hover"||function=="release",function=="press",true);
    for (int frame=0; frame<10; frame++) {
     await Task.Delay(16);
     surface.UpdateLayout();
     scale=(ScaleTransform)chrome.RenderTransform;
     if (next.ActualHeight!=buttonHeight || divider.TranslatePoint(new Point(),surface).Y!=dividerBefore) throw new Exception("Motion changed button layout.");
     timeline.AppendLine(function+","+frame+","+scale.ScaleX.ToString(CultureInfo.InvariantCulture)+","+buttonHeight+","+dividerBefore);
     CaptureSurface(folder,"motion-"+function+"-"+frame,120);
    }
   }
   File.WriteAllText(Path.Combine(folder,"motion-frames.csv"),timeline.ToString());
   ShowStep(0);
  }
  /// <summary>
  /// Drives the wizard end to end inside a new folder and runs a real install and uninstall with
  /// engine.TestRoot set to that folder. It throws on the first failed check and returns a summary
  /// on success.
  /// </summary>
  public async Task<string> TestWizard(string folder) {
   engine.TestRoot = Path.GetFullPath(folder);
   // The folder must not exist yet; CaptureSurface creates it during TestFeedback.
   if (Directory.Exists(folder)) throw new IOException("UI test requires a new directory.");
   await TestFeedback(folder);
   // Clicks raised through RaiseEvent have no recorded press, so Activate runs the handler
   // synchronously and the page can be checked right away.
   if (step!=0) throw new Exception("Welcome was not the first step."); next.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
   if (step!=1 || engine.AllUsers) throw new Exception("Just me must be the default."); RadioButton choiceMine=mine, choiceEveryone=everyone; TextBox targetBox=destination;
   everyone.IsChecked=true; if (!engine.AllUsers || step!=1 || destination.Text!=engine.Target) throw new Exception("Everyone choice failed.");
                mine.IsChecked=true; if (engine.AllUsers || destination.Text!=engine.Target) throw new Exception("Just me choice failed.");
   // Confirms that switching scope updated the existing controls rather than rebuilding the page,
   // and that Next is still the default button.
   if (!ReferenceEquals(mine,choiceMine) || !ReferenceEquals(everyone,choiceEveryone) || !ReferenceEquals(destination,targetBox) || !next.IsDefault) throw new Exception("Keyboard navigation controls were replaced or the default action was lost.");
                next.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
   if (step!=2) throw new Exception("Review step missing.");
   // Checks recovery paths: from the error page, Back and Try again both return to options in
   // install mode and to welcome in uninstall mode.
   ShowStep(5); back.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
   if (step!=1 || done) throw new Exception("Error Back incorrectly entered success.");
   ShowStep(5); next.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
   if (step!=1 || done) throw new Exception("Error retry did not return to options.");
   uninstall=true; ShowStep(5); back.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
   if (step!=0 || done) throw new Exception("Uninstall error Back failed.");
   ShowStep(2); back.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
   if (step!=0) throw new Exception("Uninstall review Back failed."); uninstall=false;
                ShowStep(2); back.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
   // Back to options, then two Next clicks: the first opens review, the second starts the install
   // task.
   if (step!=1) throw new Exception("Back failed."); next.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
   next.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // Polls every 25 ms for up to 30 seconds until the run finishes.
                DateTime deadline=DateTime.UtcNow.AddSeconds(30);
   while (running && DateTime.UtcNow<deadline) await Task.Delay(25);
   if (!done || step!=4 || !Directory.Exists(engine.Target)) throw new Exception("Install action failed: "+errorMessage);
                // Removes what the install created directly through the engine, with a no-op
                // progress callback, and checks that the target folder is gone.
                engine.Uninstall(delegate(int p,string s){}); if (Directory.Exists(engine.Target)) throw new Exception("UI test cleanup failed.");
                // Summary of what the self-test covered, returned to the caller on success.
                return "PASS: native WPF hover 1.05, press 0.95, release, leave, keyboard/reduced-motion guards; label and surface share a 2x unsnapped grayscale cache; stable button height and footer/divider geometry; default action and persistent scope controls; welcome, default Just me, scope switching, review, Back, failure recovery Back/retry, uninstall recovery, Install button, actual isolated install, completion and uninstall cleanup.";
        }
    }
}
