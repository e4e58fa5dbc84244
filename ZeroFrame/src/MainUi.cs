/*
 * Builds the main window from an inline XAML string and then fills it in from code: a left
 * navigation list, a dictionary of views shown in the centre, a footer with the selection count,
 * status line and progress bar, and a hidden update banner. Each tweak from the engine gets a card
 * with a switch. The switches and state pills are kept in maps keyed by the Tweak, so selection
 * counts, busy state and applied state can be updated later. Slow work (state checks, checkup,
 * apply, undo, update download) runs through Task.Run and resumes on the UI thread before it
 * touches controls. A shared busy flag, together with the actionButtons list, stops a second
 * apply, undo or update from starting while one is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Security.Cryptography;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Shapes;

namespace ZeroFrame {
    public class MainUi {
        /// <summary>
        /// The single engine instance that every view reads tweaks from and every action runs
        /// through.
        /// </summary>
        private readonly Engine engine = new Engine();
        /// <summary>
        /// Output path for the self-test report; null means a normal interactive run, and the
        /// report is then never written.
        /// </summary>
        private readonly string selftest;
        public readonly Window Window;
        private ContentControl content;
        private StackPanel nav;
        private TextBlock selText, status, summary;
        private ProgressBar prog;
        private TextBox logBox;
        /// <summary>
        /// Keys are "overview", "pack:" plus a package name, "tools" and "activity"; Show ignores
        /// any key not stored here.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> views = new Dictionary<string, FrameworkElement>();
        /// <summary>
        /// One switch per tweak card; this map is what ApplySelected, UpdateSelection and the
        /// presets read and write as the current selection.
        /// </summary>
        private readonly Dictionary<Tweak, CheckBox> boxes = new Dictionary<Tweak, CheckBox>();
        /// <summary>
        /// The state pill of each tweak card, rewritten by RefreshStates for tweaks that are not
        /// one-time.
        /// </summary>
        private readonly Dictionary<Tweak, Border> pills = new Dictionary<Tweak, Border>();
        /// <summary>
        /// Count label of each package nav entry, keyed like the views ("pack:" plus name); entries
        /// without a count have no key here.
        /// </summary>
        private readonly Dictionary<string, TextBlock> navCounts = new Dictionary<string, TextBlock>();
        private WrapPanel healthPanel;
        private Border updBar;
        private TextBlock updText;
        /// <summary>
        /// Parsed version info that CheckForUpdate keeps only when it is newer than the running
        /// version; InstallUpdate does nothing while this is null.
        /// </summary>
        private Dictionary<string, object> pendingUpdate;
        /// <summary>
        /// Buttons that SetBusy disables during a run: Apply selected, both preset buttons and Undo
        /// everything. The checkup and tool-link buttons are not in the list.
        /// </summary>
        private readonly List<Button> actionButtons = new List<Button>();
        /// <summary>
        /// True during a run, and also while ApplySelected waits on its restore-point question
        /// before SetBusy is called.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Named elements are looked up with FindName and cast in the constructor, and the Btn,
        /// Primary, Nav and Switch styles are looked up by key from code, so renaming any x:Name or
        /// x:Key here breaks those lookups at runtime.
        /// </summary>
        private const string Xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='Zero Frame' Width='1200' Height='800' MinWidth='980' MinHeight='640' Background='#050605'
        FontFamily='Segoe UI Variable Text, Segoe UI' WindowStartupLocation='CenterScreen' UseLayoutRounding='True'>
  <Window.Resources>
    <Style TargetType='TextBlock'><Setter Property='Foreground' Value='#F3F6F0'/><Setter Property='TextWrapping' Value='Wrap'/></Style>
    <Style x:Key='Btn' TargetType='Button'>
      <Setter Property='Foreground' Value='#F3F6F0'/><Setter Property='Background' Value='#181B16'/><Setter Property='BorderBrush' Value='#2E332B'/>
      <Setter Property='Padding' Value='16,10'/><Setter Property='FontSize' Value='13.5'/><Setter Property='FontWeight' Value='SemiBold'/><Setter Property='Cursor' Value='Hand'/>
      <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
        <Border x:Name='B' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='11' Padding='{TemplateBinding Padding}' RenderTransformOrigin='0.5,0.5'>
          <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
        </Border>
        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Opacity' Value='0.88'/></Trigger>
          <Trigger Property='IsPressed' Value='True'><Setter TargetName='B' Property='RenderTransform'><Setter.Value><ScaleTransform ScaleX='0.97' ScaleY='0.97'/></Setter.Value></Setter></Trigger>
          <Trigger Property='IsEnabled' Value='False'><Setter TargetName='B' Property='Opacity' Value='0.4'/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate></Setter.Value></Setter>
    </Style>
    <Style x:Key='Primary' TargetType='Button' BasedOn='{StaticResource Btn}'>
      <Setter Property='Foreground' Value='#0B1200'/><Setter Property='BorderBrush' Value='#DBFF8A'/>
      <Setter Property='Background'><Setter.Value><LinearGradientBrush StartPoint='0,0' EndPoint='0,1'><GradientStop Color='#DBFF8A' Offset='0'/><GradientStop Color='#BAFF29' Offset='0.45'/><GradientStop Color='#9BDD10' Offset='1'/></LinearGradientBrush></Setter.Value></Setter>
    </Style>
    <Style x:Key='Nav' TargetType='RadioButton'>
      <Setter Property='Foreground' Value='#AEB5AA'/><Setter Property='Cursor' Value='Hand'/><Setter Property='Margin' Value='0,0,0,2'/>
      <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='RadioButton'>
        <Border x:Name='B' Background='Transparent' CornerRadius='10' Padding='12,9'>
          <Grid><Border x:Name='Bar' Width='3' HorizontalAlignment='Left' Margin='-12,2,0,2' CornerRadius='2' Background='#BAFF29' Opacity='0'/>
            <ContentPresenter/></Grid>
        </Border>
        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Background' Value='#151813'/></Trigger>
          <Trigger Property='IsChecked' Value='True'><Setter TargetName='B' Property='Background' Value='#1B2017'/><Setter TargetName='Bar' Property='Opacity' Value='1'/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate></Setter.Value></Setter>
    </Style>
    <Style x:Key='Switch' TargetType='CheckBox'>
      <Setter Property='Cursor' Value='Hand'/><Setter Property='Focusable' Value='True'/>
      <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='CheckBox'>
        <Grid Width='46' Height='26' Background='Transparent'>
          <Border x:Name='Track' CornerRadius='13' Background='#262B24' BorderBrush='#363C33' BorderThickness='1'/>
          <Ellipse x:Name='Knob' Width='20' Height='20' Fill='#F3F6F0' HorizontalAlignment='Left' Margin='3,0,0,0'>
            <Ellipse.RenderTransform><TranslateTransform X='0'/></Ellipse.RenderTransform>
            <Ellipse.Effect><DropShadowEffect BlurRadius='6' ShadowDepth='1' Opacity='0.35'/></Ellipse.Effect>
          </Ellipse>
        </Grid>
        <ControlTemplate.Triggers>
          <Trigger Property='IsChecked' Value='True'>
            <Setter TargetName='Track' Property='Background' Value='#BAFF29'/><Setter TargetName='Knob' Property='Fill' Value='#0B1200'/><Setter TargetName='Track' Property='BorderBrush' Value='#DBFF8A'/>
            <Trigger.EnterActions><BeginStoryboard><Storyboard><DoubleAnimation Storyboard.TargetName='Knob' Storyboard.TargetProperty='(UIElement.RenderTransform).(TranslateTransform.X)' To='20' Duration='0:0:0.22'><DoubleAnimation.EasingFunction><BackEase Amplitude='0.35' EasingMode='EaseOut'/></DoubleAnimation.EasingFunction></DoubleAnimation></Storyboard></BeginStoryboard></Trigger.EnterActions>
            <Trigger.ExitActions><BeginStoryboard><Storyboard><DoubleAnimation Storyboard.TargetName='Knob' Storyboard.TargetProperty='(UIElement.RenderTransform).(TranslateTransform.X)' To='0' Duration='0:0:0.22'><DoubleAnimation.EasingFunction><BackEase Amplitude='0.35' EasingMode='EaseOut'/></DoubleAnimation.EasingFunction></DoubleAnimation></Storyboard></BeginStoryboard></Trigger.ExitActions>
          </Trigger>
          <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate></Setter.Value></Setter>
    </Style>
    <Style TargetType='ScrollBar'>
      <Setter Property='Width' Value='10'/><Setter Property='Background' Value='Transparent'/>
      <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'>
        <Track x:Name='PART_Track' Orientation='Vertical' IsDirectionReversed='True'>
          <Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='Thumb'><Border Background='#30362D' CornerRadius='4' Margin='2,2,2,2'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>
        </Track>
      </ControlTemplate></Setter.Value></Setter>
    </Style>
  </Window.Resources>
  <Grid>
    <Grid.ColumnDefinitions><ColumnDefinition Width='256'/><ColumnDefinition/></Grid.ColumnDefinitions>
    <Border Grid.ColumnSpan='2' IsHitTestVisible='False'>
      <Border.Background><RadialGradientBrush Center='0.12,0.0' GradientOrigin='0.12,0.0' RadiusX='0.7' RadiusY='0.6'>
        <GradientStop Color='#18BAFF29' Offset='0'/><GradientStop Color='#00070B14' Offset='1'/></RadialGradientBrush></Border.Background>
    </Border>
    <Border Grid.Column='0' Background='#C80B0D0A' BorderBrush='#20241E' BorderThickness='0,0,1,0'>
      <DockPanel Margin='16,22,16,16'>
        <StackPanel DockPanel.Dock='Top' Orientation='Horizontal' Margin='6,0,0,24'>
          <Border Width='36' Height='36' CornerRadius='10' Background='#0B0D0A' BorderBrush='#2A3027' BorderThickness='1'><Path Data='F0 M172,125 H338 V172 H386 V340 L340,386 H172 V340 H125 V172 Z M172,172 V340 H338 V172 Z' Fill='#BAFF29' Stretch='Uniform' Margin='7'/></Border>
          <TextBlock Text='ZERO FRAME' FontSize='18' FontWeight='Bold' VerticalAlignment='Center' Margin='11,0,0,0'/>
        </StackPanel>
        <TextBlock x:Name='VerText' DockPanel.Dock='Bottom' Foreground='#7D8579' FontSize='12' Margin='8,12,0,0'/>
        <ScrollViewer VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled'><StackPanel x:Name='Nav'/></ScrollViewer>
      </DockPanel>
    </Border>
    <Grid Grid.Column='1'>
      <Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition/><RowDefinition Height='Auto'/></Grid.RowDefinitions>
      <Border x:Name='UpdBar' Visibility='Collapsed' Margin='32,18,32,0' CornerRadius='12' Background='#1B2410' BorderBrush='#4C6B12' BorderThickness='1' Padding='16,10'>
        <DockPanel><Button x:Name='UpdBtn' DockPanel.Dock='Right' Content='Update now' Style='{StaticResource Primary}' Padding='14,7'/>
          <TextBlock x:Name='UpdText' VerticalAlignment='Center' FontSize='13.5' Margin='0,0,12,0'/></DockPanel>
      </Border>
      <ScrollViewer x:Name='Scroll' Grid.Row='1' VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled'>
        <ContentControl x:Name='Content' Margin='32,26,32,28' MaxWidth='1000' HorizontalAlignment='Stretch'/>
      </ScrollViewer>
      <Border Grid.Row='2' Background='#EE0B0D0A' BorderBrush='#20241E' BorderThickness='0,1,0,0' Padding='32,14,32,16'>
        <Grid>
          <Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>
          <StackPanel VerticalAlignment='Center' Margin='0,0,20,0'>
            <TextBlock x:Name='SelText' FontWeight='SemiBold' FontSize='14'/>
            <TextBlock x:Name='Status' Foreground='#AEB5AA' FontSize='12.5' TextWrapping='NoWrap' TextTrimming='CharacterEllipsis' Margin='0,2,0,0'/>
            <ProgressBar x:Name='Prog' Height='3' Margin='0,8,0,0' Visibility='Hidden' Foreground='#BAFF29' Background='#20241E' BorderThickness='0'/>
          </StackPanel>
          <StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center'>
            <Button x:Name='LogBtn' Content='Activity' Style='{StaticResource Btn}' Margin='0,0,10,0'/>
            <Button x:Name='ApplyBtn' Content='Apply selected' Style='{StaticResource Primary}' Padding='22,11'/>
          </StackPanel>
        </Grid>
      </Border>
    </Grid>
  </Grid>
</Window>";

        /// <summary>
        /// The order of steps matters: the window must be parsed before any FindName or
        /// FindResource call, and views must exist before the nav buttons can show them.
        /// </summary>
        public MainUi(string selftestPath) {
            selftest = selftestPath;
            // Each later cast assumes the parsed tree has an element with exactly that name and
            // type; a mismatch throws here, during construction.
            Window = (Window)XamlReader.Parse(Xaml);
            content = (ContentControl)Window.FindName("Content");
            nav = (StackPanel)Window.FindName("Nav");
            selText = (TextBlock)Window.FindName("SelText");
            status = (TextBlock)Window.FindName("Status");
            prog = (ProgressBar)Window.FindName("Prog");
            updBar = (Border)Window.FindName("UpdBar");
            updText = (TextBlock)Window.FindName("UpdText");
            ((TextBlock)Window.FindName("VerText")).Text = "v" + Program.Version + " · Free during soft launch";
            // The engine may log from background tasks, so each line is sent to the UI thread with
            // BeginInvoke. The logBox check covers lines that arrive before BuildViews has created
            // the box. The status line drops the first 11 characters of longer lines; for example,
            // a 30-character line shows its last 19 characters.
            engine.OnLog = delegate(string line) {
                Window.Dispatcher.BeginInvoke((Action)delegate {
                    if (logBox != null) { logBox.AppendText(line + Environment.NewLine); logBox.ScrollToEnd(); }
                    status.Text = line.Length > 11 ? line.Substring(11) : line;
                });
            };
            // BuildViews runs first: it fills views, boxes and pills, which the nav Checked
            // handlers and UpdateSelection rely on.
            BuildViews();
            BuildNav();
            var applyBtn = (Button)Window.FindName("ApplyBtn");
            applyBtn.Click += delegate { ApplySelected(); };
            actionButtons.Add(applyBtn);
            var logBtn = (Button)Window.FindName("LogBtn");
            logBtn.Click += delegate { Show("activity"); };
            var updBtn = (Button)Window.FindName("UpdBtn");
            updBtn.Click += delegate { InstallUpdate(); };
            // Fills the footer and the nav counts from the switches' starting states, which
            // TweakCard took from the Safe preset defaults.
            UpdateSelection();
            // Calling with syncNav left true also checks the Overview radio button, so the nav
            // highlight matches the first view.
            Show("overview");
            status.Text = "Ready. Nothing changes until you press Apply.";
            // The two awaits run in order, so the self-test sees both the state pills and the
            // checkup cards already filled. CheckForUpdate is async void and is not awaited, so
            // the self-test can run before the update check finishes.
            Window.ContentRendered += async delegate {
                await RefreshStates();
                await RunCheckup();
                CheckForUpdate();
                if (selftest != null) WriteSelfTest();
            };
        }

        #region Helpers
        /// <summary>
        /// Parses a colour string such as "#D9111310" (alpha first when eight hex digits are given)
        /// and freezes the brush, which makes it read-only and lets WPF skip change tracking. A
        /// malformed string throws.
        /// </summary>
        private static Brush B(string hex) {
            var brush = (Brush)new BrushConverter().ConvertFromString(hex);
            brush.Freeze();
            return brush;
        }
        private static TextBlock T(string text, double size, FontWeight weight, string color) {
            return new TextBlock { Text = text, FontSize = size, FontWeight = weight, Foreground = B(color) };
        }

        /// <summary>
        /// The corner radius of 999 is larger than half of any pill's height, so both ends are
        /// fully round; the right margin spaces pills inside a WrapPanel.
        /// </summary>
        private static Border Pill(string text, string fg, string bg) {
            return new Border {
                CornerRadius = new CornerRadius(999), Background = B(bg), Padding = new Thickness(9, 3, 9, 4),
                Margin = new Thickness(0, 0, 6, 0),
                Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = B(fg), TextWrapping = TextWrapping.NoWrap }
            };
        }

        /// <summary>
        /// Cards highlight their border while the mouse is over them. Callers may override Width
        /// and Margin afterwards, as RunCheckup does.
        /// </summary>
        private static Border Card(double pad = 18) {
            var card = new Border {
                Background = B("#D9111310"), BorderBrush = B("#22261F"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16), Padding = new Thickness(pad), Margin = new Thickness(0, 0, 0, 10)
            };
            card.MouseEnter += delegate { card.BorderBrush = B("#4E6B1A"); };
            card.MouseLeave += delegate { card.BorderBrush = B("#22261F"); };
            return card;
        }

        /// <summary>
        /// This helper is an instance method because it resolves the named style from the window's
        /// resources; an unknown key would throw.
        /// </summary>
        private Button Btn(string text, bool primary, RoutedEventHandler click) {
            var b = new Button { Content = text, Style = (Style)Window.FindResource(primary ? "Primary" : "Btn"), Margin = new Thickness(0, 0, 10, 0) };
            b.Click += click;
            return b;
        }

        /// <summary>
        /// The eyebrow line is always upper-cased. A null sub omits the third line, and MaxWidth
        /// keeps long subtitles from spanning the full content width.
        /// </summary>
        private static StackPanel Header(string eyebrow, string title, string sub) {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
            var e = T(eyebrow.ToUpperInvariant(), 12, FontWeights.SemiBold, "#BAFF29");
            e.Margin = new Thickness(0, 0, 0, 8);
            panel.Children.Add(e);
            panel.Children.Add(T(title, 30, FontWeights.Bold, "#F3F6F0"));
            if (sub != null) {
                var s = T(sub, 14.5, FontWeights.Normal, "#AEB5AA");
                s.Margin = new Thickness(0, 8, 0, 0); s.MaxWidth = 760; s.HorizontalAlignment = HorizontalAlignment.Left;
                panel.Children.Add(s);
            }
            return panel;
        }
        #endregion

        #region Navigation
        /// <summary>
        /// Nav entries are added in this order: Overview, the "PACKAGES" label, one entry per
        /// package in PackOrder with its tweak count, then the "TOOLS" label with Undo &amp; tools
        /// and Activity.
        /// </summary>
        private void BuildNav() {
            AddNav("overview", "Overview", null);
            nav.Children.Add(NavLabel("PACKAGES"));
            foreach (string pack in Engine.PackOrder) {
                AddNav("pack:" + pack, pack, engine.Tweaks.Count(t => t.Pack == pack).ToString());
            }
            nav.Children.Add(NavLabel("TOOLS"));
            AddNav("tools", "Undo & tools", null);
            AddNav("activity", "Activity", null);
        }
        /// <summary>
        /// Plain text section label; it is not a RadioButton, so Show's nav sync skips it.
        /// </summary>
        private static TextBlock NavLabel(string text) {
            var t = T(text, 11, FontWeights.SemiBold, "#6F776B");
            t.Margin = new Thickness(12, 18, 0, 8);
            return t;
        }
        /// <summary>
        /// Builds one nav entry as a RadioButton whose Tag holds the view key. Show uses that Tag
        /// to check the right entry when a view is opened from elsewhere.
        /// </summary>
        private void AddNav(string key, string text, string count) {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var label = new TextBlock { Text = text, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
            // Binding the label's colour to the enclosing RadioButton's Foreground makes the
            // Checked and Unchecked colour changes below reach the text. The count label is not
            // bound and keeps its own colour from UpdateSelection.
            label.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(RadioButton), 1) });
            grid.Children.Add(label);
            if (count != null) {
                var c = T(count, 12, FontWeights.SemiBold, "#7D8579");
                c.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(c, 1);
                grid.Children.Add(c);
                navCounts[key] = c;
            }
            // The shared GroupName keeps exactly one nav entry checked at a time.
            var rb = new RadioButton { Content = grid, Style = (Style)Window.FindResource("Nav"), GroupName = "nav", Tag = key };
            // Passing false stops Show from trying to re-check this same button while it is
            // already handling its Checked event.
            rb.Checked += delegate { rb.Foreground = B("#F3F6F0"); Show(key, false); };
            rb.Unchecked += delegate { rb.Foreground = B("#AEB5AA"); };
            nav.Children.Add(rb);
        }
        /// <summary>
        /// Swaps the visible view, scrolls back to the top and replays a short entrance animation;
        /// a key with no view returns before anything changes.
        /// </summary>
        private void Show(string key, bool syncNav = true) {
            FrameworkElement view;
            if (!views.TryGetValue(key, out view)) return;
            content.Content = view;
            ((ScrollViewer)Window.FindName("Scroll")).ScrollToTop();
            if (syncNav) {
                foreach (object child in nav.Children) {
                    var rb = child as RadioButton;
                    // Only unchecked buttons are set, so an entry that is already checked does not
                    // raise Checked again.
                    if (rb != null && (string)rb.Tag == key && rb.IsChecked != true) rb.IsChecked = true;
                }
            }
            // Opacity and offset are reset on every call, so the fade (260 ms) and the 10-pixel
            // upward slide (320 ms) replay on each visit, not only the first.
            view.Opacity = 0;
            view.RenderTransform = new TranslateTransform(0, 10);
            view.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)));
            ((TranslateTransform)view.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(320)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
        #endregion

        #region Views
        /// <summary>
        /// Creates every view once, up front. Creating the package views also fills boxes and pills
        /// through TweakCard, so the selection and state maps are complete after this returns.
        /// </summary>
        private void BuildViews() {
            // Overview
            var overview = new StackPanel();
            overview.Children.Add(Header("Overview", "Your PC, tuned for play.", null));
            summary = T("Checking which tweaks are already active…", 14.5, FontWeights.Normal, "#AEB5AA");
            summary.Margin = new Thickness(0, -12, 0, 20);
            overview.Children.Add(summary);
            var ready = Card(22);
            var readyStack = new StackPanel();
            readyStack.Children.Add(T("One click, fully reversible", 19, FontWeights.SemiBold, "#F3F6F0"));
            var readyDesc = T("Every run creates a Windows restore point first and saves the original value of every setting. Safe has no downsides. Competitive adds small gains that cost a little power.", 14, FontWeights.Normal, "#AEB5AA");
            readyDesc.Margin = new Thickness(0, 6, 0, 16);
            readyStack.Children.Add(readyDesc);
            var actions = new WrapPanel();
            // The preset buttons set every switch to that preset's defaults and then go through
            // the same ApplySelected path as the footer button.
            Button safeBtn = Btn("Apply Safe preset", true, delegate { ApplyPreset("Safe"); });
            Button compBtn = Btn("Apply Competitive preset", false, delegate { ApplyPreset("Competitive"); });
            // The checkup button is not added to actionButtons, so it stays enabled during an
            // apply or undo.
            Button checkBtn = Btn("Run checkup again", false, async delegate { await RunCheckup(); });
            actions.Children.Add(safeBtn);
            actions.Children.Add(compBtn);
            actions.Children.Add(checkBtn);
            actionButtons.Add(safeBtn);
            actionButtons.Add(compBtn);
            readyStack.Children.Add(actions);
            ready.Child = readyStack;
            overview.Children.Add(ready);
            var healthTitle = T("PC CHECKUP", 12, FontWeights.SemiBold, "#6F776B");
            healthTitle.Margin = new Thickness(2, 18, 0, 10);
            overview.Children.Add(healthTitle);
            healthPanel = new WrapPanel();
            overview.Children.Add(healthPanel);
            healthPanel.Children.Add(T("Running a quick read-only checkup…", 13.5, FontWeights.Normal, "#7D8579"));
            views["overview"] = overview;

            // Packages
            foreach (string pack in Engine.PackOrder) {
                var panel = new StackPanel();
                // Each package captures its own list, so the Select all and Clear closures below
                // act only on that package's tweaks.
                var list = engine.Tweaks.Where(t => t.Pack == pack).ToList();
                panel.Children.Add(Header("Package · " + list.Count + " tweaks", pack, Engine.PackDesc[pack]));
                var bulk = new WrapPanel { Margin = new Thickness(0, -6, 0, 18) };
                bulk.Children.Add(Btn("Select all in " + pack, false, delegate {
                    // Select all turns on every tweak in the package, except "power.plan" and
                    // "power.cores" on a laptop; those two are switched off even if they were on.
                    foreach (Tweak t in list) boxes[t].IsChecked = !(engine.IsLaptop && (t.Id == "power.plan" || t.Id == "power.cores"));
                }));
                bulk.Children.Add(Btn("Clear", false, delegate { foreach (Tweak t in list) boxes[t].IsChecked = false; }));
                panel.Children.Add(bulk);
                // TweakCard registers each tweak's switch and pill in boxes and pills as a side
                // effect.
                foreach (Tweak t in list) panel.Children.Add(TweakCard(t));
                views["pack:" + pack] = panel;
            }

            // Tools
            var tools = new StackPanel();
            tools.Children.Add(Header("Undo & tools", "Everything is reversible.", "Zero Frame saves the original value of every setting before it changes anything, and creates a Windows restore point before every run."));
            // Undo is added to actionButtons so it is disabled while an apply or update runs.
            var undoBtn = Btn("Undo everything", true, delegate { UndoAll(); });
            actionButtons.Add(undoBtn);
            tools.Children.Add(ToolCard("Undo every Zero Frame change", "Writes every saved original value back, in reverse order. Works for changes made by earlier versions too.", undoBtn));
            // The remaining tool cards only open external targets through Open and never touch
            // engine state.
            tools.Children.Add(ToolCard("Windows restore points", "Roll the whole system back to the restore point Zero Frame created before a run.", Btn("Open System Restore", false, delegate { Open("rstrui.exe"); })));
            tools.Children.Add(ToolCard("ISLC memory tool (optional)", "Intelligent Standby List Cleaner is a free tool by Wagnardsoft. It mainly helps PCs with 16 GB of RAM or less. Download it only from the official page.", Btn("Get ISLC", false, delegate { Open("https://www.wagnardsoft.com/ISLC"); })));
            tools.Children.Add(ToolCard("Uninstall", "Remove Zero Frame from Settings > Apps > Installed apps. You'll be asked whether to undo its changes first.", Btn("Open installed apps", false, delegate { Open("ms-settings:appsfeatures"); })));
            tools.Children.Add(ToolCard("About", "Zero Frame v" + Program.Version + " by Cyvidex Studios. Never touches antivirus, Windows Update, Memory Integrity or game files. No telemetry.", Btn("Visit website", false, delegate { Open("https://www.product-site.example"); })));
            views["tools"] = tools;

            // Activity
            var activity = new StackPanel();
            activity.Children.Add(Header("Activity", "What Zero Frame did.", "A full log is also saved in C:\\ProgramData\\ZeroFrame\\zerodelay.log."));
            // Read-only log view; the constructor's OnLog handler appends each engine line here
            // and scrolls to the end.
            logBox = new TextBox {
                IsReadOnly = true, MinHeight = 380, Background = B("#0A0B09"), Foreground = B("#C9D0C4"), BorderBrush = B("#22261F"),
                FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12.5, Padding = new Thickness(14),
                TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            activity.Children.Add(logBox);
            views["activity"] = activity;
        }

        /// <summary>
        /// The first pill shows "Maintenance" for tool tweaks, "Safe" when Preset is "Safe", and
        /// "Competitive" for any other preset value. The state pill is stored in pills. One-time
        /// tweaks keep "One-time" for good because RefreshStates skips them; all others show
        /// "Checking…" until the first refresh.
        /// </summary>
        private Border TweakCard(Tweak t) {
            var card = Card(16);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
            left.Children.Add(T(t.Name, 15.5, FontWeights.SemiBold, "#F3F6F0"));
            var pillRow = new WrapPanel { Margin = new Thickness(0, 7, 0, 8) };
            pillRow.Children.Add(t.IsTool ? Pill("Maintenance", "#E7ECE3", "#262A24") : (t.Preset == "Safe" ? Pill("Safe", "#BAFF29", "#1E2A0C") : Pill("Competitive", "#FFB547", "#3A2A10")));
            pillRow.Children.Add(Pill(t.Impact + " impact", "#AEB5AA", "#1B1F19"));
            var statePill = Pill(t.OneTime ? "One-time" : "Checking…", "#8F978B", "#1B1F19");
            pillRow.Children.Add(statePill);
            pills[t] = statePill;
            if (t.Reboot) pillRow.Children.Add(Pill("Restart to finish", "#8F978B", "#1B1F19"));
            left.Children.Add(pillRow);
            left.Children.Add(T(t.Why, 13.5, FontWeights.Normal, "#AEB5AA"));
            grid.Children.Add(left);
            // Each switch starts at the tweak's Safe-preset default, so a fresh window opens with
            // that selection already counted.
            var sw = new CheckBox { Style = (Style)Window.FindResource("Switch"), VerticalAlignment = VerticalAlignment.Center, IsChecked = engine.DefaultFor(t, "Safe"), ToolTip = "Include in the next Apply" };
            // Both directions recompute the footer text and nav counts, including changes made by
            // presets or Select all.
            sw.Checked += delegate { UpdateSelection(); };
            sw.Unchecked += delegate { UpdateSelection(); };
            Grid.SetColumn(sw, 1);
            grid.Children.Add(sw);
            boxes[t] = sw;
            card.Child = grid;
            // Clicking anywhere on the card toggles its switch. Clicks whose original source is
            // the CheckBox itself are skipped, and nothing toggles while SetBusy has disabled the
            // switch.
            card.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) {
                if (!(e.OriginalSource is CheckBox) && sw.IsEnabled) sw.IsChecked = !(sw.IsChecked == true);
            };
            card.Cursor = Cursors.Hand;
            return card;
        }

        /// <summary>
        /// The margin set by Btn is reset here because the button sits alone in its own grid
        /// column.
        /// </summary>
        private Border ToolCard(string title, string text, Button b) {
            var card = Card(20);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel { Margin = new Thickness(0, 0, 20, 0) };
            left.Children.Add(T(title, 16, FontWeights.SemiBold, "#F3F6F0"));
            var body = T(text, 13.5, FontWeights.Normal, "#AEB5AA");
            body.Margin = new Thickness(0, 5, 0, 0);
            left.Children.Add(body);
            grid.Children.Add(left);
            b.Margin = new Thickness(0);
            b.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(b, 1);
            grid.Children.Add(b);
            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Shell execution lets executables, web addresses and ms-settings: URIs all open through
        /// one path; any launch failure is swallowed, so the click simply does nothing.
        /// </summary>
        private static void Open(string target) {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
        }
        #endregion

        #region Actions
        /// <summary>
        /// For example, with 2 of a 5-tweak package switched on, that nav count reads "2/5" in the
        /// highlight colour; with none on, it reads "5" in grey. The footer uses singular wording
        /// only for exactly one tweak.
        /// </summary>
        private void UpdateSelection() {
            int n = boxes.Values.Count(b => b.IsChecked == true);
            selText.Text = n == 0 ? "Nothing selected" : n + (n == 1 ? " tweak selected" : " tweaks selected");
            foreach (string pack in Engine.PackOrder) {
                TextBlock c;
                if (!navCounts.TryGetValue("pack:" + pack, out c)) continue;
                // The ContainsKey guard counts a tweak without a switch as unselected instead of
                // throwing.
                int selected = engine.Tweaks.Count(t => t.Pack == pack && boxes.ContainsKey(t) && boxes[t].IsChecked == true);
                int total = engine.Tweaks.Count(t => t.Pack == pack);
                c.Text = selected > 0 ? selected + "/" + total : total.ToString();
                c.Foreground = B(selected > 0 ? "#D4FF7A" : "#7D8579");
            }
        }

        /// <summary>
        /// One-time tweaks are excluded, so their pills are never looked up here and the summary
        /// counts only repeatable tweaks. IsApplied runs on a worker thread, and the pills are
        /// rewritten only after the await returns to the UI thread. For example, 3 active out of 10
        /// gives "3 of 10 tweaks are already active on this PC."
        /// </summary>
        private async Task RefreshStates() {
            var visible = engine.Tweaks.Where(t => !t.OneTime).ToList();
            Dictionary<Tweak, bool> states = await Task.Run(delegate { return visible.ToDictionary(t => t, t => engine.IsApplied(t)); });
            foreach (KeyValuePair<Tweak, bool> kv in states) {
                Border b = pills[kv.Key];
                var tb = (TextBlock)b.Child;
                tb.Text = kv.Value ? "Active" : "Not set";
                tb.Foreground = B(kv.Value ? "#BAFF29" : "#8F978B");
                b.Background = B(kv.Value ? "#1E2A0C" : "#1B1F19");
            }
            int active = states.Count(x => x.Value);
            summary.Text = active + " of " + states.Count + " tweaks are already active on this PC" + (engine.IsLaptop ? " · laptop detected, power tweaks apply only when plugged in." : ".");
        }

        /// <summary>
        /// Shows a placeholder, gathers the checks on a worker thread, then replaces the
        /// placeholder with one fixed-width card per check.
        /// </summary>
        private async Task RunCheckup() {
            healthPanel.Children.Clear();
            healthPanel.Children.Add(T("Running a quick read-only checkup…", 13.5, FontWeights.Normal, "#7D8579"));
            List<Check> checks = await Task.Run(delegate { return engine.Checkup(); });
            healthPanel.Children.Clear();
            foreach (Check c in checks) {
                var card = Card(18);
                card.Width = 300;
                card.Margin = new Thickness(0, 0, 12, 12);
                var stack = new StackPanel();
                var top = new StackPanel { Orientation = Orientation.Horizontal };
                // The level maps to a dot colour: "ok" gets the accent, "warn" amber, "tip" light
                // green, and any other value grey.
                string dot = c.Level == "ok" ? "#BAFF29" : (c.Level == "warn" ? "#FFB547" : (c.Level == "tip" ? "#D4FF7A" : "#7D8579"));
                top.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = B(dot), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
                top.Children.Add(T(c.Area.ToUpperInvariant(), 11.5, FontWeights.SemiBold, "#7D8579"));
                // Each card's stack holds the header row, then the value at index 1, then the
                // detail at index 2; WriteSelfTest reads those indexes.
                stack.Children.Add(top);
                var value = T(c.Value, 21, FontWeights.Bold, "#F3F6F0");
                value.Margin = new Thickness(0, 8, 0, 6);
                value.TextTrimming = TextTrimming.CharacterEllipsis;
                value.TextWrapping = TextWrapping.NoWrap;
                stack.Children.Add(value);
                stack.Children.Add(T(c.Detail, 13, FontWeights.Normal, "#AEB5AA"));
                card.Child = stack;
                healthPanel.Children.Add(card);
            }
        }

        /// <summary>
        /// Toggles the busy flag, the indeterminate progress bar, every action button and every
        /// switch together. A null text leaves the current status, often the last engine log line,
        /// in place.
        /// </summary>
        private void SetBusy(bool on, string text) {
            busy = on;
            prog.Visibility = on ? Visibility.Visible : Visibility.Hidden;
            prog.IsIndeterminate = on;
            foreach (Button b in actionButtons) b.IsEnabled = !on;
            foreach (CheckBox b in boxes.Values) b.IsEnabled = !on;
            if (text != null) status.Text = text;
        }

        /// <summary>
        /// The switches change before ApplySelected asks anything, so cancelling its dialog leaves
        /// the preset's selection on screen.
        /// </summary>
        private void ApplyPreset(string preset) {
            foreach (KeyValuePair<Tweak, CheckBox> kv in boxes) kv.Value.IsChecked = engine.DefaultFor(kv.Key, preset);
            ApplySelected();
        }

        /// <summary>
        /// Flow: gather the selected tweaks, ask about a restore point, run the engine on a worker
        /// thread, offer a retry without a restore point if the engine returns null, then refresh
        /// states and report.
        /// </summary>
        private async void ApplySelected() {
            // A second Apply while a run is in progress, or while this one checks and asks, is
            // ignored.
            if (busy) return;
            // The selection follows engine.Tweaks order, not the order in which switches were
            // turned on.
            var sel = engine.Tweaks.Where(t => boxes.ContainsKey(t) && boxes[t].IsChecked == true).ToList();
            if (sel.Count == 0) { MessageBox.Show(Window, "Turn on at least one tweak first.", "Zero Frame", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            bool heavy = sel.Any(t => t.IsTool);
            // Busy is set before the first await so a second click cannot start another run while
            // the check and the dialog are pending; every exit path before SetBusy clears it
            // again.
            busy = true;
            bool hadPoint = await Task.Run(delegate { return Engine.HasBaseline(); });
            // The default button is No when a restore point from this app already exists and Yes
            // otherwise. Maintenance tweaks add a note about their longer running time.
            MessageBoxResult choice = MessageBox.Show(Window,
                "Create a Windows restore point before applying " + sel.Count + " tweaks?\n\nYes: create one first (recommended the first time).\nNo: apply without one. Every change can still be undone from Undo & tools.\nCancel: don't change anything." + (hadPoint ? "\n\nYou already have a Zero Frame restore point on this PC." : "") + (heavy ? "\n\nMaintenance jobs can take 10 to 30 minutes." : ""),
                "Zero Frame", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, hadPoint ? MessageBoxResult.No : MessageBoxResult.Yes);
            // A choice of None is treated like Cancel, so nothing runs.
            if (choice == MessageBoxResult.Cancel || choice == MessageBoxResult.None) { busy = false; return; }
            bool makePoint = choice == MessageBoxResult.Yes;
            SetBusy(true, "Working… you can keep using your PC.");
            // A null result is handled as "no restore point could be made and nothing was
            // changed", as the dialog below tells the user; true or false reports whether a
            // restart is needed.
            bool? needsRestart = await Task.Run(delegate { return engine.ApplyAll(sel, makePoint); });
            if (needsRestart == null) {
                if (MessageBox.Show(Window, "Windows couldn't create a restore point, so nothing was changed.\n\nApply the tweaks without a restore point? Every change can still be undone from Undo & tools.\n\n(To turn restore points on: Start > type \"Create a restore point\" > pick your C: drive > Configure > Turn on system protection.)", "Zero Frame", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) {
                    // The retry never asks for a restore point; if the user declines, needsRestart
                    // stays null.
                    needsRestart = await Task.Run(delegate { return engine.ApplyAll(sel, false); });
                }
            }
            // Controls are re-enabled before the refresh, so the state pills update while the user
            // can already act again.
            SetBusy(false, null);
            await RefreshStates();
            // Still null here means the user declined the retry, or the retry also returned null;
            // no completion dialog is shown.
            if (needsRestart == null) {
                status.Text = "Nothing was changed.";
                return;
            }
            MessageBox.Show(Window, "Done. " + sel.Count + " tweaks applied." + ((bool)needsRestart ? "\n\nRestart your PC to finish some of them." : ""), "Zero Frame", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Asks for confirmation, runs the engine's undo on a worker thread, and then refreshes the
        /// pills. A result of 0 produces the "nothing to undo" message, and any other count asks
        /// for a restart.
        /// </summary>
        private async void UndoAll() {
            if (busy) return;
            if (MessageBox.Show(Window, "Put back every setting Zero Frame changed?", "Zero Frame", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            SetBusy(true, "Restoring original values…");
            int n = await Task.Run(delegate { return engine.UndoAll(); });
            SetBusy(false, null);
            await RefreshStates();
            MessageBox.Show(Window, n == 0 ? "There was nothing to undo." : "Restored " + n + " original values.\n\nRestart your PC to finish.", "Zero Frame", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Runs quietly in the background: on any failure (network, parse, cast or version format)
        /// the catch swallows the error and the banner stays hidden.
        /// </summary>
        private async void CheckForUpdate() {
            try {
                Dictionary<string, object> info = await Task.Run(delegate {
                    // This setting applies to the whole process, not just this request.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    using (var wc = new WebClient()) {
                        // The tick count makes each request URL different, so a cache between here
                        // and the server cannot return an older copy.
                        string raw = wc.DownloadString("https://www.product-site.example/version.json?t=" + DateTime.Now.Ticks);
                        // A leading byte-order mark is trimmed before parsing. A JSON object comes
                        // back as Dictionary<string, object>, and any other top-level shape fails
                        // the cast, which the catch absorbs.
                        return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(raw.TrimStart('\uFEFF'));
                    }
                });
                // The Version comparison is numeric per component, so "1.10.0" counts as newer
                // than "1.9.2", unlike a plain string comparison. The "version" and "setup" keys
                // are required, and "notes" is optional.
                if (info != null && info.ContainsKey("version") && info.ContainsKey("setup") && new Version(Convert.ToString(info["version"])) > new Version(Program.Version)) {
                    pendingUpdate = info;
                    updText.Text = "Zero Frame " + info["version"] + " is available. " + (info.ContainsKey("notes") ? Convert.ToString(info["notes"]) : "");
                    updBar.Visibility = Visibility.Visible;
                }
            } catch { }
        }

        /// <summary>
        /// Downloads the installer named in pendingUpdate, checks its SHA-256 against the published
        /// value, and on a match starts it and exits. The busy check keeps it from overlapping an
        /// apply or undo.
        /// </summary>
        private async void InstallUpdate() {
            if (pendingUpdate == null || busy) return;
            SetBusy(true, "Downloading the update…");
            try {
                // The temp file name includes the offered version, so a download for a different
                // version does not share the same path.
                string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Zero Frame-Setup-" + pendingUpdate["version"] + ".exe");
                // "setup" is treated as a path appended to the site's base address.
                string url = "https://www.product-site.example" + Convert.ToString(pendingUpdate["setup"]);
                // The expected value is upper-cased because the computed hash below is upper-case
                // hex.
                string expected = Convert.ToString(pendingUpdate["setupSha256"]).ToUpperInvariant();
                string actual = await Task.Run(delegate {
                    using (var wc = new WebClient()) wc.DownloadFile(url, tmp);
                    using (var sha = SHA256.Create())
                    using (var fs = File.OpenRead(tmp))
                        return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
                });
                // On a mismatch the downloaded file is deleted, and the thrown message reaches the
                // status line through the catch below.
                if (actual != expected) {
                    File.Delete(tmp);
                    throw new Exception("The download didn't match the published checksum, so it was discarded.");
                }
                // The installer gets the "/update" argument, and the app shuts down right after
                // starting it.
                Process.Start(new ProcessStartInfo(tmp, "/update") { UseShellExecute = true });
                Application.Current.Shutdown();
            } catch (Exception ex) {
                // Re-enables the controls and shows the failure reason; pendingUpdate is kept, so
                // the banner button can be pressed again.
                SetBusy(false, "Update failed: " + ex.Message);
            }
        }
        #endregion

        #region Self-test
        /// <summary>
        /// Writes a plain-text report to the self-test path and closes the window. It relies on the
        /// state refresh and checkup having finished, which the ContentRendered handler ensures.
        /// </summary>
        private void WriteSelfTest() {
            var lines = new List<string>();
            // The first line records the counts of views, tweaks, switches and packages.
            lines.Add("views=" + views.Count + " tweaks=" + engine.Tweaks.Count + " boxes=" + boxes.Count + " packs=" + Engine.PackOrder.Length);
            lines.Add("selected=" + boxes.Values.Count(b => b.IsChecked == true));
            lines.Add("usb input: " + Engine.HidDebug());
            // Pills are listed in insertion order, which is the package order followed by each
            // package's tweak order.
            foreach (KeyValuePair<Tweak, Border> kv in pills) lines.Add(kv.Key.Id + " = " + ((TextBlock)kv.Value.Child).Text);
            // Only Border children are checkup cards, so the placeholder TextBlock is skipped when
            // the checkup returned no checks.
            foreach (object child in healthPanel.Children) {
                var card = child as Border;
                if (card == null) continue;
                var stack = (StackPanel)card.Child;
                lines.Add("check: " + ((TextBlock)stack.Children[1]).Text + " | " + ((TextBlock)stack.Children[2]).Text);
            }
            // The keys are copied first, then every view is shown once through the same path the
            // nav uses, which also exercises the nav sync for each key.
            foreach (string key in views.Keys.ToList()) Show(key);
            lines.Add("navigated all views OK");
            // The report is written before the window closes; a write failure throws here and the
            // window stays open.
            File.WriteAllLines(selftest, lines);
            Window.Close();
        }
        #endregion
    }

}
