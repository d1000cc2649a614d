/*
 * Runs a setup wizard, built in code, that installs, updates or uninstalls the app, with every
 * screen drawn from one XAML grid parsed once. Each flow builds a list of WizardPage entries.
 * Begin, Go and StepText walk that list and consult each page's Skip predicate only when they move
 * or count, so pages appear or vanish as earlier answers change. All screens share the same named
 * controls and three footer buttons, whose actions Buttons swaps through _main, _second and _left.
 * Long work runs on the thread pool through WorkAsync or RunEachAsync, which report progress back
 * to the UI thread and set _busy so the window refuses to close meanwhile. Installer, Addons and
 * PcInfo do the actual work and supply the facts; this class only records the answers, in fields
 * such as _want and _removeProgram, and hands them over at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Markup;

namespace Prinotor.Web.Setup;

// A friendly window, drawn in code. It walks you through the steps in plain words and knows if
// it's a first install or an update. Logic lives in PcInfo/Installer/Addons; this class is just
// the screens.
public sealed class SetupWindow : Window
{
    // A page can describe itself, so every screen has a "Step 2 of 5" line without the code having
    // to know where each one sits: order the pages, skip the ones that don't apply to this PC,
    // and that's the count the user sees.
    private sealed record WizardPage(Action Show, Func<bool>? Skip = null);

    // Everything that makes the window feel like Prinotor (its gradient, its spacing) lives in one
    // XAML block instead of being smeared across screens: each screen is just its own data.
    private const string Xaml = /*lang=xml*/ """
<Grid xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
      TextElement.FontFamily="Segoe UI Variable Text, Segoe UI" Background="White">
  <Grid.Resources>
    <LinearGradientBrush x:Key="Grad" StartPoint="0,0" EndPoint="1,1">
      <GradientStop Color="#8B5CF6" Offset="0"/><GradientStop Color="#EC4899" Offset="0.55"/><GradientStop Color="#F59E0B" Offset="1"/>
    </LinearGradientBrush>
    <Style TargetType="TextBlock"><Setter Property="Foreground" Value="#241F4A"/><Setter Property="TextWrapping" Value="Wrap"/></Style>
    <Style TargetType="CheckBox">
      <Setter Property="FontSize" Value="14"/><Setter Property="Margin" Value="0,5"/><Setter Property="Foreground" Value="#241F4A"/>
      <Setter Property="VerticalContentAlignment" Value="Center"/><Setter Property="Cursor" Value="Hand"/>
    </Style>
    <Style x:Key="Choice" TargetType="RadioButton">
      <Setter Property="Cursor" Value="Hand"/><Setter Property="Margin" Value="0,0,0,8"/>
      <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="RadioButton">
        <Border x:Name="B" CornerRadius="12" BorderThickness="2" BorderBrush="#E4E0F7" Background="White" Padding="14,10">
          <DockPanel>
            <Border x:Name="Dot" DockPanel.Dock="Left" Width="18" Height="18" CornerRadius="9" BorderThickness="2" BorderBrush="#C4BCEB" Margin="0,0,12,0" VerticalAlignment="Center">
              <Ellipse x:Name="In" Width="8" Height="8" Fill="#7C3AED" Visibility="Collapsed"/>
            </Border>
            <ContentPresenter VerticalAlignment="Center"/>
          </DockPanel>
        </Border>
        <ControlTemplate.Triggers>
          <Trigger Property="IsChecked" Value="True">
            <Setter TargetName="B" Property="BorderBrush" Value="#8B5CF6"/><Setter TargetName="B" Property="Background" Value="#F5F3FF"/>
            <Setter TargetName="Dot" Property="BorderBrush" Value="#7C3AED"/><Setter TargetName="In" Property="Visibility" Value="Visible"/>
          </Trigger>
          <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="B" Property="BorderBrush" Value="#A78BFA"/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate></Setter.Value></Setter>
    </Style>
    <Style x:Key="Primary" TargetType="Button">
      <Setter Property="Foreground" Value="White"/><Setter Property="FontSize" Value="14"/><Setter Property="FontWeight" Value="SemiBold"/>
      <Setter Property="Cursor" Value="Hand"/><Setter Property="Margin" Value="8,0,0,0"/><Setter Property="MinWidth" Value="110"/>
      <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="Button">
        <Border x:Name="B" CornerRadius="10" Background="{StaticResource Grad}" Padding="22,10">
          <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center"/></Border>
        <ControlTemplate.Triggers>
          <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="B" Property="Opacity" Value="0.88"/></Trigger>
          <Trigger Property="IsEnabled" Value="False"><Setter TargetName="B" Property="Opacity" Value="0.45"/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate></Setter.Value></Setter>
    </Style>
    <Style x:Key="Plain" TargetType="Button">
      <Setter Property="Foreground" Value="#4C1D95"/><Setter Property="FontSize" Value="14"/><Setter Property="FontWeight" Value="SemiBold"/>
      <Setter Property="Cursor" Value="Hand"/><Setter Property="Margin" Value="8,0,0,0"/>
      <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="Button">
        <Border x:Name="B" CornerRadius="10" Background="#EDE9FE" BorderBrush="#DDD6FE" BorderThickness="1" Padding="18,9">
          <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center"/></Border>
        <ControlTemplate.Triggers>
          <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="B" Property="Background" Value="#DDD6FE"/></Trigger>
          <Trigger Property="IsEnabled" Value="False"><Setter TargetName="B" Property="Opacity" Value="0.45"/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate></Setter.Value></Setter>
    </Style>
    <Style x:Key="Link" TargetType="Button">
      <Setter Property="Foreground" Value="#7C3AED"/><Setter Property="FontSize" Value="13"/><Setter Property="Cursor" Value="Hand"/>
      <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="Button">
        <TextBlock x:Name="T" Text="{Binding Content, RelativeSource={RelativeSource TemplatedParent}}" Foreground="{TemplateBinding Foreground}" VerticalAlignment="Center"/>
        <ControlTemplate.Triggers><Trigger Property="IsMouseOver" Value="True"><Setter TargetName="T" Property="TextDecorations" Value="Underline"/></Trigger></ControlTemplate.Triggers>
      </ControlTemplate></Setter.Value></Setter>
    </Style>
  </Grid.Resources>
  <Grid.RowDefinitions><RowDefinition Height="Auto"/><RowDefinition Height="*"/><RowDefinition Height="Auto"/></Grid.RowDefinitions>

  <Border Grid.Row="0" Background="{StaticResource Grad}" Padding="26,18">
    <StackPanel Orientation="Horizontal">
      <Border CornerRadius="16" Width="54" Height="54" Background="#33FFFFFF" ClipToBounds="True">
        <Image x:Name="Logo" Width="54" Height="54" Stretch="UniformToFill"><Image.Clip><RectangleGeometry Rect="0,0,54,54" RadiusX="16" RadiusY="16"/></Image.Clip></Image>
      </Border>
      <StackPanel Margin="14,0,0,0" VerticalAlignment="Center">
        <TextBlock Text="Prinotor" FontSize="26" FontWeight="Bold" Foreground="White"/>
        <TextBlock Text="Your photos, videos, movies, music and documents, private on this PC" Foreground="#F2FFFFFF" FontSize="13"/>
      </StackPanel>
    </StackPanel>
  </Border>

  <Grid Grid.Row="1" Margin="28,20,28,18" MinHeight="380">
    <StackPanel x:Name="Choose">
      <TextBlock x:Name="Heading" FontSize="21" FontWeight="SemiBold" Foreground="#15112F"/>
      <TextBlock x:Name="Blurb" Foreground="#6D6896" FontSize="13.5" Margin="0,4,0,14"/>
      <Border Background="#F5F3FF" CornerRadius="12" Padding="14,10" BorderBrush="#EDE9FE" BorderThickness="1">
        <StackPanel>
          <TextBlock x:Name="Where" FontSize="13" Margin="0,2"/>
          <TextBlock x:Name="NoAdmin" FontSize="13" Margin="0,2"/>
          <TextBlock x:Name="Keep" FontSize="13" Margin="0,2"/>
          <TextBlock x:Name="PcLine" FontSize="13" Margin="0,2"/>
        </StackPanel>
      </Border>
      <StackPanel x:Name="Options" Margin="2,14,0,0">
        <CheckBox x:Name="StartMenu" IsChecked="True" IsEnabled="False" Content="Add Prinotor to the Start menu"/>
        <CheckBox x:Name="Desktop" Content="Put a shortcut on the desktop"/>
        <CheckBox x:Name="AtLogin" Content="Start Prinotor quietly when I sign in"/>
        <CheckBox x:Name="OpenAfter" Content="Open Prinotor when it's installed"/>
      </StackPanel>
      <TextBlock x:Name="NextHint" Foreground="#6D6896" FontSize="12.5" Margin="2,12,0,0"/>
    </StackPanel>

    <StackPanel x:Name="Page" Visibility="Collapsed">
      <TextBlock x:Name="PageStep" Foreground="#8B5CF6" FontSize="12.5" FontWeight="SemiBold" Margin="0,0,0,8"/>
      <DockPanel>
        <Border DockPanel.Dock="Left" Width="56" Height="56" CornerRadius="16" Background="#F5F3FF" Margin="0,0,14,0" VerticalAlignment="Top">
          <Border x:Name="PageIcon" HorizontalAlignment="Center" VerticalAlignment="Center"/>
        </Border>
        <StackPanel VerticalAlignment="Center">
          <TextBlock x:Name="PageTitle" FontSize="21" FontWeight="SemiBold" Foreground="#15112F"/>
          <TextBlock x:Name="PageTagline" Foreground="#6D6896" FontSize="13.5"/>
        </StackPanel>
      </DockPanel>
      <TextBlock x:Name="PageText" FontSize="13.5" Margin="0,14,0,0" LineHeight="20"/>
      <TextBlock x:Name="PageSize" FontSize="13" Margin="0,10,0,0" Foreground="#4C1D95"/>
      <Border x:Name="AdviceBox" CornerRadius="12" Padding="14,10" Margin="0,12,0,14" BorderThickness="1">
        <StackPanel>
          <TextBlock x:Name="AdviceTitle" FontWeight="SemiBold" FontSize="13.5"/>
          <TextBlock x:Name="AdviceText" FontSize="13" Margin="0,2,0,0"/>
        </StackPanel>
      </Border>
      <RadioButton x:Name="OptYes" GroupName="Opt" Style="{StaticResource Choice}"/>
      <RadioButton x:Name="OptNo" GroupName="Opt" Style="{StaticResource Choice}"/>
      <StackPanel x:Name="PageChecks"/>
    </StackPanel>

    <StackPanel x:Name="Summary" Visibility="Collapsed">
      <TextBlock x:Name="SumTitle" FontSize="21" FontWeight="SemiBold" Foreground="#15112F"/>
      <TextBlock x:Name="SumBlurb" Foreground="#6D6896" FontSize="13.5" Margin="0,4,0,12"/>
      <Border Background="#F5F3FF" CornerRadius="12" Padding="14,10" BorderBrush="#EDE9FE" BorderThickness="1">
        <StackPanel x:Name="SumList"/>
      </Border>
      <TextBlock x:Name="SumNote" FontSize="13" Margin="2,12,0,0"/>
    </StackPanel>

    <StackPanel x:Name="Working" Visibility="Collapsed" VerticalAlignment="Center">
      <TextBlock x:Name="WorkTitle" FontSize="21" FontWeight="SemiBold" Foreground="#15112F"/>
      <ProgressBar x:Name="Bar" Height="10" Margin="0,18,0,10" Minimum="0" Maximum="1" Foreground="{StaticResource Grad}" Background="#EDE9FE" BorderThickness="0"/>
      <TextBlock x:Name="Status" Foreground="#6D6896" FontSize="13"/>
      <Border x:Name="TipBox" Visibility="Collapsed" Margin="0,30,0,0" CornerRadius="14" Padding="18,14" Background="#F5F3FF" BorderBrush="#E4DEFB" BorderThickness="1">
        <Grid>
          <Grid.RowDefinitions><RowDefinition Height="Auto"/><RowDefinition Height="78"/><RowDefinition Height="Auto"/></Grid.RowDefinitions>
          <TextBlock x:Name="TipHead" Grid.Row="0" FontWeight="SemiBold" FontSize="13" Foreground="#7C3AED"/>
          <DockPanel Grid.Row="1" Margin="0,8,0,0">
            <Border x:Name="TipIcon" DockPanel.Dock="Left" Width="44" Height="44" CornerRadius="13" Background="#EDE9FE" Padding="10" Margin="0,0,14,0" VerticalAlignment="Top"/>
            <StackPanel>
              <TextBlock x:Name="TipTitle" FontWeight="SemiBold" FontSize="14" Foreground="#15112F"/>
              <TextBlock x:Name="TipText" FontSize="13" Foreground="#4A4570" Margin="0,2,0,0" LineHeight="19"/>
            </StackPanel>
          </DockPanel>
          <DockPanel Grid.Row="2" Margin="0,6,0,0" LastChildFill="False">
            <StackPanel x:Name="TipDots" Orientation="Horizontal" DockPanel.Dock="Left" VerticalAlignment="Center"/>
            <Button x:Name="TipNext" Style="{StaticResource Link}" DockPanel.Dock="Right" Content="Next tip ›"/>
            <Button x:Name="TipBack" Style="{StaticResource Link}" DockPanel.Dock="Right" Content="‹ Back" Margin="0,0,16,0"/>
          </DockPanel>
        </Grid>
      </Border>
    </StackPanel>

    <StackPanel x:Name="Finished" Visibility="Collapsed">
      <StackPanel Orientation="Horizontal">
        <Border Width="52" Height="52" CornerRadius="26" Background="{StaticResource Grad}">
          <TextBlock Text="✓" Foreground="White" FontSize="28" FontWeight="Bold" HorizontalAlignment="Center" VerticalAlignment="Center"/>
        </Border>
        <StackPanel Margin="14,0,0,0" VerticalAlignment="Center" Width="440">
          <TextBlock x:Name="DoneTitle" FontSize="21" FontWeight="SemiBold" Foreground="#15112F"/>
          <TextBlock x:Name="DoneText" Foreground="#6D6896" FontSize="13.5"/>
        </StackPanel>
      </StackPanel>
      <StackPanel x:Name="ExtrasBox" Margin="0,18,0,0">
        <TextBlock x:Name="ExtrasTitle" Text="Add-ons" FontWeight="SemiBold" FontSize="14"/>
        <TextBlock x:Name="ExtrasNote" Foreground="#6D6896" FontSize="12.5" Margin="0,2,0,6" Text="Changed your mind? Press Install and it happens right here; restart Prinotor afterwards."/>
        <StackPanel x:Name="Extras"/>
      </StackPanel>
    </StackPanel>
  </Grid>

  <Border Grid.Row="2" Background="#FAF9FF" BorderBrush="#EEEAFB" BorderThickness="0,1,0,0" Padding="24,14">
    <DockPanel LastChildFill="False">
      <Button x:Name="LeftLink" Style="{StaticResource Link}" DockPanel.Dock="Left"/>
      <Button x:Name="MainBtn" Style="{StaticResource Primary}" DockPanel.Dock="Right"/>
      <Button x:Name="SecondBtn" Style="{StaticResource Plain}" DockPanel.Dock="Right"/>
    </DockPanel>
  </Border>
</Grid>
""";

    /// <summary>
    /// Shared text brushes, each made by Frozen, so one read-only static instance can be used by
    /// every element without change tracking.
    /// </summary>
    private static readonly Brush Grey = Frozen(109, 104, 150), Red = Frozen(220, 38, 38), Green = Frozen(16, 185, 129),
        Ink = Frozen(36, 31, 74), Violet = Frozen(124, 58, 237);
    private readonly Grid _root;
    private readonly PcInfo _pc;
    /// <summary>
    /// Replaced by each Begin call; _at indexes into it, and Go clamps _at so it always stays
    /// inside the list.
    /// </summary>
    private List<WizardPage> _pages = new();
    private List<Addon> _offered = new();
    /// <summary>
    /// Maps an add-on Id to the user's install answer. StartInstall adds an entry only when its key
    /// is missing, so restarting the install flow through "Try again" keeps the answers already
    /// given.
    /// </summary>
    private readonly Dictionary<string, bool> _want = new();
    private bool _uninstall;
    /// <summary>
    /// True while work runs. The Closing handler cancels any close while it is set, the walk timer
    /// waits on it, and the per-row Install buttons on the finish screen refuse to start.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The current actions of the three footer buttons, set by Buttons; the Click handlers wired
    /// once in the constructor invoke whatever is stored here, and do nothing when it is null.
    /// </summary>
    private Action? _main, _second, _left;
    /// <summary>
    /// _snaps numbers the screenshot files; _at is the index of the page now showing in _pages.
    /// </summary>
    private int _snaps, _at;
    /// <summary>
    /// Receives the yes/no radio answer for the page now showing. ShowPage clears it while it sets
    /// the radios, so those changes made in code don't write into the previous page's setting.
    /// </summary>
    private Action<bool>? _onChoice;
    /// <summary>
    /// Set once the welcome checkboxes have their defaults, so coming back to the welcome page
    /// through Back or "Try again" keeps whatever the user ticked.
    /// </summary>
    private bool _welcomeFilled;

    // The tips shown while add-ons download, each with a small icon. A tip tied to an add-on's Id
    // is only shown when that add-on is being installed; the rest are always shown, in a shuffled
    // order, so the list doesn't read the same way twice.
    private sealed record Tip(string Icon, string Title, string Text, string? Addon = null);
    /// <summary>
    /// An entry with an Addon value is matched against add-on Ids by StartTips and mixed in only
    /// when that add-on is in the install list; entries without one are shuffled for every run.
    /// </summary>
    private static readonly Tip[] AllTips =
    {
        new("⌨\uFE0F", "Quick keys in the photo viewer", "← and → move between photos, F makes one a favorite, I shows its info, Del deletes and Esc closes."),
        new("trash", "Deleted something by mistake?", "Everything you delete in Prinotor waits in Settings › Recently deleted for 6 months. \"Restore\" puts it back with its tags and albums."),
        new("phone", "Your phone, on your home Wi-Fi", "Settings › Home Wi-Fi › \"Pair a phone\" shows a QR code. Scan it, and your phone can browse your library and upload photos straight in."),
        new("hand", "Swipe on your phone", "In the photo viewer on a phone, swipe left or right for the next photo, swipe down to close and pinch to zoom."),
        new("search", "Where are all my photos?", "\"Find my media\" on the Libraries page looks around this PC for folders of photos, videos, music and documents, and adds them in one go."),
        new("eye", "New photos show up by themselves", "Watched folders: Prinotor keeps an eye on the folders you choose and adds new files as they appear."),
        new("archive", "Back up to more than one drive", "Backup › \"New backup\" copies your libraries to one or more drives, and \"Check restore\" proves the copies really work."),
        new("plug", "A drive stopped working?", "If a library's drive fails, \"Use the backup\" carries on from your backup drive until you're ready to switch back."),
        new("copy", "Find duplicates", "Tools › Duplicates finds exact copies of the same photo, so you can free up space without losing anything."),
        new("play", "Slideshows your way", "Press \"Slideshow\" on Photos & videos: shuffle, by year or by occasion, with or without videos. Space pauses."),
        new("tag", "Tags, notes and your own fields", "Press I in the viewer, then \"Edit\" to add tags, notes and fields like Location = Paris. Search finds them all."),
        new("sparkles", "New to Prinotor?", "When it opens, \"Getting started\" walks you through bringing in your photos, videos, music and documents."),
        new("tv", "Watch on the TV", "The cast button plays a movie or video on a Samsung, LG, Sony or Chromecast TV on your Wi-Fi."),
        new("❓", "Stuck? Just ask", "Help explains every part of Prinotor, and \"Take the tour\" shows you around in two minutes."),
        new("smile", "Name a face once", "In People, name someone and confirm a few suggestions. Prinotor then finds them across your photos, on this PC only.", "faces"),
        new("search", "Search by describing it", "Type \"dog on the beach\" or \"birthday cake\" and smart search finds the photos, even with no tags.", "search"),
        new("chat", "Ask Prinotor anything", "Try \"make a playlist of my 90s songs\" or \"how do I back up to two drives?\". It all runs on this PC.", "assistant"),
        new("film", "Every video plays", "With FFmpeg, Prinotor plays nearly any video format, makes video thumbnails and can shrink big videos in Tools.", "ffmpeg"),
    };
    /// <summary>
    /// One shared generator whose values serve as random sort keys for the tip order.
    /// </summary>
    private static readonly Random Shuffle = new();
    /// <summary>
    /// _tips is the order chosen for this run by StartTips; _tip is the index now showing, which
    /// ShowTip keeps within range.
    /// </summary>
    private List<Tip> _tips = new();
    private int _tip;
    /// <summary>
    /// Moves to the next tip every 8 seconds. It is null when no tips are running, which turns the
    /// hover pause and resume handlers into no-ops.
    /// </summary>
    private DispatcherTimer? _tipTimer;
    private static readonly Brush DotOn = Frozen(139, 92, 246), DotOff = Frozen(216, 208, 245);

    /// <summary>
    /// Uninstall answers. StartUninstall resets them each time it runs, so every uninstall flow
    /// starts from "keep everything".
    /// </summary>
    private bool _removeData, _removeModels, _removeDeleted;
    /// <summary>
    /// Totals over the holding folders, measured once per StartUninstall; a file count of zero
    /// makes the Recently deleted page skip itself.
    /// </summary>
    private long _deletedBytes;
    private int _deletedFiles;
    private List<string> _deletedFolders = new();

    // Name of the drive-root folder Prinotor keeps "recently deleted" files in until they're
    // permanently removed.
    private const string HoldingName = ".prinotor-deleted";
    /// <summary>
    /// Byte sizes shown on the uninstall pages. _dataBytes leaves out the models and tools folders
    /// and the data folder's own holding folder, so no byte is counted twice.
    /// </summary>
    private long _dataBytes, _modelBytes, _ollamaBytes;

    // Which helper apps the user asked to remove; each one is checked separately.
    private readonly Dictionary<string, bool> _removeProgram = new();
    /// <summary>
    /// Add-ons whose helper program is present on this PC, in Addons.All order; an empty list skips
    /// the helper apps page.
    /// </summary>
    private List<Addon> _programs = new();

    // Shows the wizard on a thread of its own, as WPF needs a single-threaded apartment, and
    // returns once the window is closed.
    public static void Run(string[] args)
    {
        // The flag is matched case-insensitively, at any position among the arguments.
        var uninstall = args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase));
        // The Application is created and run on the new thread. With OnMainWindowClose, closing
        // the wizard ends Run and, with it, the thread.
        var thread = new Thread(() => new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(new SetupWindow(uninstall)));
        // The apartment state has to be set before Start; setting it on a thread that is already
        // running fails.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks the caller until the window closes, so Run behaves like a modal call for whoever
        // starts setup.
        thread.Join();
    }

    private SetupWindow(bool uninstall)
    {
        Title = "BrameDor";
        Width = 600;
        SizeToContent = SizeToContent.Height;   // grows with a long warning line, never fixed
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White;
        // The grid's resources, such as the Grad brush and the Link style, stay reachable
        // afterwards through _root.FindResource, which FillAddons uses for the rows it builds.
        _root = (Grid)XamlReader.Parse(Xaml);
        Content = _root;

        // The app's own logo, shown in the header and used as the window's icon (taskbar and
        // title bar). Held in memory rather than loaded through pack:// URIs, which aren't set up
        // on every Windows/.NET combination.
        if (LoadLogo() is { } logo)
        {
            // Without a logo these are left unset, and the window keeps the default icon.
            E<Image>("Logo").Source = logo;
            Icon = logo;   // taskbar and title-bar icon
        }

        // Wire the static controls once: every screen only swaps what each one does and says.
        E<Button>("MainBtn").Click += (_, _) => _main?.Invoke();
        E<Button>("SecondBtn").Click += (_, _) => _second?.Invoke();
        E<Button>("LeftLink").Click += (_, _) => _left?.Invoke();
        // These two are shared by every optional screen: whose add-on is being decided right now
        // is tracked in _onChoice instead of rewiring the buttons each time.
        E<RadioButton>("OptYes").Checked += (_, _) => _onChoice?.Invoke(true);
        // Checked fires only for the button being turned on, and the shared group name Opt keeps
        // the two exclusive, so each click reports exactly one answer.
        E<RadioButton>("OptNo").Checked += (_, _) => _onChoice?.Invoke(false);

        // The little bulb at the top of the tips box uses the same icon set as the app, tinted
        // in its violet so it matches the heading beside it.
        SetupIcons.Fill(E<TextBlock>("TipHead"), "[bulb] Did you know?", Violet);
        // These pass unwrapped indexes; ShowTip wraps them, so Next on the last tip goes to the
        // first and Back on the first goes to the last.
        E<Button>("TipNext").Click += (_, _) => ShowTip(_tip + 1);
        E<Button>("TipBack").Click += (_, _) => ShowTip(_tip - 1);
        // Hovering pauses the rotation. Leaving starts the timer again with a fresh interval,
        // because Start after Stop begins a new tick period.
        E<Border>("TipBox").MouseEnter += (_, _) => _tipTimer?.Stop();
        E<Border>("TipBox").MouseLeave += (_, _) => _tipTimer?.Start();

        // Covers the title-bar close and every Cancel or Close button, since those buttons all
        // call Close.
        Closing += (_, e) => e.Cancel = _busy;

        // Detected once; its facts feed the welcome line, each add-on's advice and the free-space
        // check on the summary.
        _pc = PcInfo.Detect();

        // Running the copy that lives in the install folder also leads to the uninstall flow, with
        // or without the flag.
        if (uninstall || Installer.RunningFromInstall) StartUninstall();
        else StartInstall();
        // Starts after the first screen is built, so the scripted presses act on a window that is
        // already filled in.
        Walk();
    }

    // "BRAMEDOR_WALK" is a comma-separated list of button-press steps, each ~1.2s apart, so
    // the full click-through can be proven in the sandbox (and in a screen recording). Empty in
    // real installs. Steps: next, back, yes, no, main, second, left, snap (save a screenshot of
    // the current screen), noopen (uncheck "open Prinotor when it's installed"), close.
    private void Walk()
    {
        // With the variable unset or empty nothing is scheduled, and the wizard only reacts to
        // real clicks.
        var script = Environment.GetEnvironmentVariable("BRAMEDOR_WALK");
        if (string.IsNullOrEmpty(script)) return;
        // Steps are split at commas and trimmed, so "next, yes ,snap" becomes next, yes, snap. A
        // word the switch doesn't know is still dequeued and uses up one tick.
        var steps = new Queue<string>(script.Split(',').Select(s => s.Trim()));
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
        timer.Tick += (_, _) =>
        {
            // A busy tick returns before dequeuing, so no step is lost while work runs.
            if (_busy) return;            // let the current task finish before the next press
            // The timer stops itself once the queue is empty, and the window then stays open for
            // real input.
            if (steps.Count == 0) { timer.Stop(); return; }
            switch (steps.Dequeue())
            {
                case "next": case "main": _main?.Invoke(); break;
                case "back": case "second": _second?.Invoke(); break;  // second is "Back" on add-on screens
                case "left": _left?.Invoke(); break;
                // Setting IsChecked raises the Checked handler, so the answer reaches _onChoice
                // just as a click would.
                case "yes": E<RadioButton>("OptYes").IsChecked = true; Snapshot(); break;
                case "no": E<RadioButton>("OptNo").IsChecked = true; Snapshot(); break;
                case "snap": Snapshot(); break;
                case "noopen": E<CheckBox>("OpenAfter").IsChecked = false; break;
                // _busy is cleared first because the Closing handler would otherwise cancel the
                // close during work.
                case "close": _busy = false; Close(); break;
            }
        };
        timer.Start();
    }

    // The app's own logo.png, set by whoever starts the wizard (its embedded copy for the single
    // downloaded file); a real file in the output folder is the fallback. Held in memory rather
    // than loaded through pack:// URIs, which aren't set up on every Windows/.NET combination.
    public static Func<Stream?>? LogoStream { get; set; }

    /// <summary>
    /// Returns a frozen bitmap, or null when no source can be read. The provided stream is tried
    /// first, then two file paths in order.
    /// </summary>
    private static BitmapImage? LoadLogo()
    {
        // The embedded copy first: it's always there, however the setup was packaged.
        if (LogoStream?.Invoke() is { } embedded)
        {
            // An IOException or NotSupportedException from decoding falls through to the file
            // paths. The stream is disposed in finally either way, which the OnLoad cache option
            // allows.
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = embedded;
                image.CacheOption = BitmapCacheOption.OnLoad; // read it now, so the stream can close
                image.EndInit();
                // Freezing makes the bitmap read-only, so the same image can serve as both the
                // header logo and the window icon.
                image.Freeze();
                return image;
            }
            catch (Exception e) when (e is IOException or NotSupportedException) { /* fall through */ }
            finally { embedded.Dispose(); }
        }

        // The second path looks three folders above the output folder, where the wwwroot folder
        // sits when running from a build output.
        foreach (var path in new[] { Path.Combine(AppContext.BaseDirectory, "wwwroot", "logo.png"),
                                     Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "wwwroot", "logo.png") })
        {
            try
            {
                if (!File.Exists(path)) continue;
                var image = new BitmapImage();
                image.BeginInit();
                // The path is made absolute first, because a relative path in a Uri constructor
                // raises UriFormatException.
                image.UriSource = new Uri(Path.GetFullPath(path));
                image.CacheOption = BitmapCacheOption.OnLoad;   // read the file now, keep no lock on it
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception e) when (e is IOException or NotSupportedException or UriFormatException) { /* next */ }
        }
        // Null here leaves the logo image empty and the window with its default icon.
        return null;
    }

    /// <summary>
    /// A frozen brush is read-only and free of change notifications, which lets one static instance
    /// be shared by every window.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    // If BRAMEDOR_SNAPSHOT is set, save a PNG of the current screen into that folder, so a
    // headless test run can prove the window looks as intended. Empty in real installs. The
    // render is rescheduled, so every control has been measured and every icon has arrived.
    private void Snapshot()
    {
        var folder = Environment.GetEnvironmentVariable("BRAMEDOR_SNAPSHOT");
        // With no folder set, nothing is scheduled and no file is written.
        if (string.IsNullOrEmpty(folder)) return;
        // ApplicationIdle runs after the layout and render work queued ahead of it, so the capture
        // sees the screen that ShowStep or a walk step has just set up.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            // A width of zero means the window isn't laid out yet; that capture is dropped rather
            // than rendering an empty bitmap.
            if (Content is not FrameworkElement shot || shot.ActualWidth <= 0) return;
            // At 96 DPI one pixel equals one device-independent unit, so the PNG's size matches
            // ActualWidth and ActualHeight.
            var bitmap = new RenderTargetBitmap((int)shot.ActualWidth, (int)shot.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(shot);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            Directory.CreateDirectory(folder);
            // _snaps is incremented before formatting, so the first capture is setup-01.png, the
            // next setup-02.png, and so on. CreateDirectory above does nothing if the folder
            // already exists.
            using var stream = File.Create(Path.Combine(folder, $"setup-{++_snaps:00}.png"));
            encoder.Save(stream);
        }));
    }

    /// <summary>
    /// FindName returns null for an unknown name, and the cast lets null through, so a misspelt
    /// name shows up as a NullReferenceException where the result is used; a wrong T throws
    /// InvalidCastException.
    /// </summary>
    private T E<T>(string name) where T : class => (T)_root.FindName(name);  // every name in Xaml

    // ----- screens -----

    private enum Step { Choose, Page, Summary, Working, Finished }

    /// <summary>
    /// Exactly one of the five panels is visible afterwards, and every change of screen also takes
    /// a snapshot when snapshots are enabled.
    /// </summary>
    private void ShowStep(Step step)
    {
        // Each panel name is paired with its Step value, so a screen added to the XAML also needs
        // a pair in this list.
        foreach (var (name, s) in new[] { ("Choose", Step.Choose), ("Page", Step.Page), ("Summary", Step.Summary), ("Working", Step.Working), ("Finished", Step.Finished) })
            E<FrameworkElement>(name).Visibility = step == s ? Visibility.Visible : Visibility.Collapsed;
        Snapshot();
    }

    /// <summary>
    /// The main button is always shown. The second button and the left link collapse when their
    /// text is null. IsEnabled is reset because the Working screens disable both buttons.
    /// </summary>
    private void Buttons(string main, Action onMain, string? second, Action? onSecond, string? left = null, Action? onLeft = null)
    {
        var mainButton = E<Button>("MainBtn"); mainButton.Content = main; mainButton.IsEnabled = true; _main = onMain;
        var secondButton = E<Button>("SecondBtn"); secondButton.Content = second; secondButton.Visibility = second is null ? Visibility.Collapsed : Visibility.Visible; secondButton.IsEnabled = true; _second = onSecond;
        var leftLink = E<Button>("LeftLink"); leftLink.Content = left; leftLink.Visibility = left is null ? Visibility.Collapsed : Visibility.Visible; _left = onLeft;
    }

    // Each screen asks Buttons() for its own buttons, so the window never grows a matching set
    // of click handlers the next time a screen is added.

    // Which pages the wizard has right now (an add-on the PC refuses, or one already on it, drops
    // its own page) and which one is showing; Back and Next walk this list.
    private void Begin(List<WizardPage> pages) { _pages = pages; _at = 0; _pages[0].Show(); }

    /// <summary>
    /// Next and Back only pick a direction; Go does the skipping and clamping.
    /// </summary>
    private void Next() => Go(+1);
    private void Back() => Go(-1);

    /// <summary>
    /// Moves from _at in the given direction past every page whose Skip returns true. The first and
    /// last pages are never asked, because the loop stops on reaching either. Example: uninstall
    /// pages [welcome, data, deleted, models, programs, summary], at data (1) with deleted skipped:
    /// i becomes 2 and is skipped, then 3 (models) is shown. Back from 1 makes i 0, the loop ends,
    /// and the clamp keeps 0, which shows the welcome page.
    /// </summary>
    private void Go(int direction)
    {
        var i = _at;
        while ((i += direction) > 0 && i < _pages.Count - 1 && _pages[i].Skip?.Invoke() == true) { }
        // The clamp keeps _at between 0 and Count - 1, even when Skip returned true up to the last
        // middle page.
        _at = Math.Max(0, Math.Min(_pages.Count - 1, i));
        _pages[_at].Show();
    }

    // "Step 3 of 5", counted from the pages that are actually showing.
    private string StepText(string prefix)
    {
        // Counts only the middle pages whose Skip is not true right now, so the numbers follow the
        // latest answers. Example: six pages with page 2 skipped, while showing page 3: visible is
        // [1, 3, 4] and the text reads "Uninstall · 2 of 3".
        var visible = _pages.Select((p, i) => (p, i)).Where(x => x.i > 0 && x.i < _pages.Count - 1 && x.p.Skip?.Invoke() != true).Select(x => x.i).ToList();
        var n = visible.IndexOf(_at) + 1;
        // IndexOf returns -1 when _at is the first or last page, which makes n zero, and the bare
        // prefix is returned.
        return n > 0 ? $"{prefix} · {n} of {visible.Count}" : prefix;
    }

    // Every optional add-on and each of an uninstall's choices describe themselves with this one
    // page.
    private void ShowPage(string step, string icon, string title, string tagline, string text, string? size, (Verdict Verdict, string Label, string Text)? advice, string yes, string no, bool chosen, Action<bool> onChoice)
    {
        // Cleared before any radio is set below, so each IsChecked change made in code reaches no
        // callback.
        _onChoice = null;                              // rebuilt below, once this page is ready to answer
        E<TextBlock>("PageStep").Text = step;
        // A fresh icon element is made on every show, since an element can have only one parent
        // and the previous page's icon is replaced.
        E<Border>("PageIcon").Child = SetupIcons.Make(icon, 30, Violet, strokeWidth: 2);
        E<TextBlock>("PageTitle").Text = title;
        E<TextBlock>("PageTagline").Text = tagline;
        E<TextBlock>("PageText").Text = text;
        // A null size is filled as empty text and then collapsed, so a page without a size leaves
        // no gap.
        SetupIcons.Fill(E<TextBlock>("PageSize"), size ?? "", Violet);
        E<TextBlock>("PageSize").Visibility = size is null ? Visibility.Collapsed : Visibility.Visible;

        var box = E<Border>("AdviceBox");
        box.Visibility = advice is null ? Visibility.Collapsed : Visibility.Visible;
        // The pattern matches only when advice has a value; pages that pass default get the box
        // collapsed by the line above.
        if (advice is (var verdict, var label, var note))
        {
            // Recommended is green and Optional amber; any other verdict falls to the red set.
            var (bg, border, ink, mark) = verdict switch
            {
                Verdict.Recommended => ("#ECFDF5", "#A7F3D0", "#065F46", "[check-circle] "),
                Verdict.Optional => ("#FFFBEB", "#FDE68A", "#92400E", "[help] "),
                _ => ("#FEF2F2", "#FECACA", "#991B1B", "[x-circle] "),
            };
            // BrushConverter parses the hex strings into new brushes on every show.
            var colour = new BrushConverter();
            box.Background = (Brush)colour.ConvertFromString(bg)!;
            box.BorderBrush = (Brush)colour.ConvertFromString(border)!;
            E<TextBlock>("AdviceTitle").Foreground = (Brush)colour.ConvertFromString(ink)!;
            SetupIcons.Fill(E<TextBlock>("AdviceTitle"), mark + label);
            E<TextBlock>("AdviceText").Text = note;
        }

        var yesButton = E<RadioButton>("OptYes");
        var noButton = E<RadioButton>("OptNo");
        yesButton.Content = Choice(yes);
        noButton.Content = Choice(no);
        // Both radios are made visible again because the helper apps page hides them.
        yesButton.Visibility = noButton.Visibility = Visibility.Visible;
        // With _onChoice null, these settings only draw the saved answer; checking one radio of
        // the group also unchecks the other.
        yesButton.IsChecked = chosen;
        noButton.IsChecked = !chosen;
        // Clears the checkboxes the helper apps page left behind, so they don't show on an add-on
        // page.
        E<StackPanel>("PageChecks").Children.Clear();
        // Connected last, after the radios hold their saved state, so only clicks from here on are
        // reported.
        _onChoice = onChoice;

        ShowStep(Step.Page);
    }

    /// <summary>
    /// Splits at the first " — " only. "Skip it — you can add it later" gives a bold "Skip it"
    /// above a smaller grey "you can add it later"; text without the separator is a single bold
    /// run.
    /// </summary>
    private static TextBlock Choice(string text)
    {
        // "title — a sentence saying what it is" splits into a bold option and a friendly note,
        // so the choice reads itself instead of being explained up at the top.
        var split = text.Split(new[] { " — " }, 2, StringSplitOptions.None);
        var line = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap };
        line.Inlines.Add(new Run(split[0]) { FontWeight = FontWeights.SemiBold });
        if (split.Length > 1) { line.Inlines.Add(new LineBreak()); line.Inlines.Add(new Run(split[1]) { Foreground = Grey, FontSize = 12.5 }); }
        return line;
    }

    /// <summary>
    /// Lowers only the first character, so a tagline can follow a dot mid-sentence; an empty string
    /// is returned unchanged.
    /// </summary>
    private static string Lower(string text) => text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text.Substring(1);

    /// <summary>
    /// Text uses Ink when no colour is given; each line has a 3-unit margin above and below.
    /// </summary>
    private static TextBlock Line(string text, Brush? color = null, bool bold = false) => new()
    { Text = text, FontSize = 13.5, Margin = new Thickness(0, 3, 0, 3), Foreground = color ?? Ink, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };

    // ----- install -----

    private void StartInstall()
    {
        // Tells WorkAsync's "Try again" which flow to restart.
        _uninstall = false;
        // Recomputed on every StartInstall, so an add-on installed since the last run no longer
        // gets a page.
        _offered = Addons.All.Where(a => a.CanInstall() && !a.IsInstalled()).ToList();
        // An add-on starts ticked only when its advice is Recommended; answers already in _want
        // are left alone.
        foreach (var addon in _offered)
            if (!_want.ContainsKey(addon.Id))
                _want[addon.Id] = addon.Advise(_pc).Verdict == Verdict.Recommended;

        // Welcome, one page per offered add-on, then the summary; none has a Skip predicate, so
        // every one is shown.
        var pages = new List<WizardPage> { new(ShowWelcome) };
        pages.AddRange(_offered.Select(a => new WizardPage(() => ShowAddon(a))));
        pages.Add(new(ShowInstallSummary));
        Begin(pages);
    }

    private void ShowWelcome()
    {
        // Read on every show, so the heading and texts match the state when the page appears.
        var updating = Installer.IsInstalled;
        E<TextBlock>("Heading").Text = updating ? "Update Prinotor" : "Install Prinotor";
        E<TextBlock>("Blurb").Text = updating
            ? $"Prinotor {Installer.InstalledVersion} is installed. This replaces it with version {Installer.ThisVersion}."
            : "Everything stays on this PC: nothing is uploaded, and your files stay where they are.";
        SetupIcons.Fill(E<TextBlock>("Where"), "[folder] Installs to " + Installer.InstallFolder, Violet);
        E<TextBlock>("NoAdmin").Visibility = Visibility.Visible;
        SetupIcons.Fill(E<TextBlock>("NoAdmin"), "[shield] No administrator rights needed", Violet);
        SetupIcons.Fill(E<TextBlock>("Keep"), updating ? "[disk] Your libraries, tags, people and settings are kept"
            : "[disk] Your libraries and settings are kept separately, so updates keep them", Violet);
        SetupIcons.Fill(E<TextBlock>("PcLine"), "[monitor] This PC: " + _pc.Summary, Violet);
        E<TextBlock>("PcLine").Visibility = Visibility.Visible;
        E<FrameworkElement>("Options").Visibility = Visibility.Visible;
        // Defaults are set only once. An update copies the current desktop shortcut and sign-in
        // state; a first install ticks both.
        if (!_welcomeFilled)
        {
            _welcomeFilled = true;
            E<CheckBox>("Desktop").IsChecked = updating ? Installer.HasDesktopShortcut : true;
            E<CheckBox>("AtLogin").IsChecked = updating ? Installer.StartsAtLogin : true;
            E<CheckBox>("OpenAfter").IsChecked = true;
        }
        // With one add-on the text reads "1 optional add-on", with three "3 optional add-ons".
        E<TextBlock>("NextHint").Text = _offered.Count > 0
            ? $"Next, Prinotor suggests {_offered.Count} optional add-on{(_offered.Count == 1 ? "" : "s")} and says which are worth it on this PC. Install or skip each one."
            : "Every optional add-on is already on this PC.";

        ShowStep(Step.Choose);
        // The left link appears only when updating and switches this same window into the
        // uninstall flow.
        Buttons("Next", Next, "Cancel", Close,
            updating ? "Uninstall Prinotor…" : null, updating ? StartUninstall : null);
    }

    private void ShowAddon(Addon addon)
    {
        // Advice is computed on each show from the detected PC facts.
        var advice = addon.Advise(_pc);

        // The size line adds an administrator notice when NeedsAdmin is set. The Skip text points
        // to the app's Settings when the add-on has no helper Program or is the Assistant, and
        // otherwise to running setup again.
        ShowPage(StepText("Optional add-on"), addon.Icon, addon.Name, addon.Tagline, addon.Description,
            "[box] Download: " + addon.Size + (addon.NeedsAdmin ? "   ·   [shield] Windows asks for administrator approval" : ""),   // a download, not install space
            (advice.Verdict, advice.Label, advice.Text),
            $"Install it — {addon.Size}, downloads during setup",
            $"Skip it — you can add it later {(addon.Program is null || addon == Addons.Assistant ? "from Prinotor's Settings" : "by running BrameDor again")}",
            _want[addon.Id], chosen => _want[addon.Id] = chosen);

        Buttons("Next", Next, "Back", Back, "Cancel", Close);
    }

    /// <summary>
    /// Recomputed on each access from _offered, in offered order, keeping those whose answer in
    /// _want is true.
    /// </summary>
    private List<Addon> Chosen => _offered.Where(a => _want.TryGetValue(a.Id, out var yes) && yes).ToList();

    private void ShowInstallSummary()
    {
        var updating = Installer.IsInstalled;
        E<TextBlock>("SumTitle").Text = updating ? "Ready to update" : "Ready to install";
        E<TextBlock>("SumBlurb").Text = "Here's what happens when you press " + (updating ? "Update." : "Install.");
        var list = E<StackPanel>("SumList");
        list.Children.Clear();
        list.Children.Add(Line($"✓  Prinotor {Installer.ThisVersion}", bold: true));
        foreach (var addon in Chosen)
            list.Children.Add(Line($"✓  {addon.Name}  ·  {addon.Size}"));
        var skipped = _offered.Where(a => !Chosen.Contains(a)).ToList();
        if (skipped.Count > 0)
            list.Children.Add(Line("Skipped: " + string.Join(", ", skipped.Select(a => a.Name)) + " (you can add them later)", Grey));

        // Gb sizes are summed as a download total, not as disk space taken.
        var download = Chosen.Sum(a => a.Gb);   // download size, not disk space
        var note = E<TextBlock>("SumNote");
        // Warns when the download plus a 0.6 GB margin exceeds the free space; a free-space value
        // of zero or less skips the check. Example: 3.5 GB to download with 4.0 GB free gives 4.1,
        // which is more than 4.0, so the red warning shows.
        if (_pc.FreeDiskGb > 0 && download + 0.6 > _pc.FreeDiskGb)
        {
            note.Foreground = Red;
            SetupIcons.Fill(note, $"[alert] Not enough free space: the add-ons need about {download:0.0} GB and this PC has {_pc.FreeDiskGb:0.0} GB free. Go back and skip some.");
        }
        else
        {
            // Below 1 GB the size is shown in MB: 0.4 GB times 1024 is 409.6, shown as "410 MB".
            note.Text = download > 0
                ? $"The add-ons download about {(download >= 1 ? $"{download:0.0} GB" : $"{download * 1024:0} MB")} ({_pc.FreeDiskGb:N0} GB free). A big download can take a while; you can use your PC meanwhile."
                : "No add-ons: just Prinotor. It takes under a minute.";
            note.Foreground = Grey;
        }

        ShowStep(Step.Summary);
        // The install task is started and not awaited; WorkAsync and RunEachAsync catch and show
        // their own errors.
        Buttons(updating ? "Update" : "Install", () => _ = InstallAsync(), "Back", Back, "Cancel", Close);
    }

    private async Task InstallAsync()
    {
        // Read once before the screens change, so the checkbox state at the moment of the press
        // decides the install.
        var choices = new InstallChoices(E<CheckBox>("Desktop").IsChecked == true, E<CheckBox>("AtLogin").IsChecked == true, E<CheckBox>("OpenAfter").IsChecked == true);
        var also = Chosen;
        // Captured before the install runs, so the finish texts describe the state the user
        // started from.
        var update = Installer.IsInstalled;

        // Tips start before the app is copied, so they already show during the copy.
        StartTips(also);
        var copied = await WorkAsync(update ? "Updating Prinotor…" : "Installing Prinotor…",
            progress => Installer.Install(choices, progress, CancellationToken.None));
        // WorkAsync has already shown the error and a "Try again" button on the Working screen;
        // the add-ons never start.
        if (!copied) { StopTips(); return; }

        // The add-ons download after the app is in place, one by one, each with its own bar and step text.
        // Whatever didn't install says why, and is offered again below.
        var problems = await InstallAddonsAsync(also);
        // Tips stop once every add-on has finished or failed, before the finish screen appears.
        StopTips();

        E<TextBlock>("DoneTitle").Text = update ? "Prinotor is up to date" : "Prinotor is installed";
        E<TextBlock>("DoneText").Text = (choices.OpenAfter
            ? "It's opening now, in its own window. Next time, find it in the Start menu."
            : $"Open it from the Start menu{(choices.Desktop ? " or the desktop" : "")} whenever you like.")
            + (problems.Count > 0 ? " Some add-ons didn't install; see below." : "");
        E<TextBlock>("ExtrasTitle").Text = "Add-ons";
        E<TextBlock>("ExtrasNote").Text = "Changed your mind? Press Install and it happens right here; restart Prinotor afterwards.";
        E<FrameworkElement>("ExtrasBox").Visibility = Visibility.Visible;
        // Lists every add-on, with the failures from this run shown against their rows.
        FillAddons(problems);
        ShowStep(Step.Finished);

        // When opening fails, its message replaces the finish text, and only Close is offered.
        if (choices.OpenAfter)
        {
            try { Installer.Open(); }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
            { E<TextBlock>("DoneText").Text = $"Installed. Open it from the Start menu (it couldn't be started from here: {e.Message})."; }
            Buttons("Close", Close, null, null);
        }
        else
            Buttons("Close", Close, "Open Prinotor", () =>
            {
                // A Win32Exception here is swallowed, and the window closes either way.
                try { Installer.Open(); }
                catch (System.ComponentModel.Win32Exception) { }  // not installed yet: nothing to open, still done
                Close();
            });

    }

    // A row of dots under the tips, one per tip; the active one glows. Clicking a dot jumps to
    // that tip, so the pace can be whatever suits.
    private void StartTips(IReadOnlyList<Addon> installing)
    {
        // Ids of the add-ons being installed, for matching against each tip's Addon value.
        var ids = installing.Select(a => a.Id).ToHashSet();
        // Add-on tips keep their order in AllTips; only the general ones are shuffled.
        var relevant = AllTips.Where(t => t.Addon is not null && ids.Contains(t.Addon)).ToList();
        // Ordering by a fresh random key per tip gives a new order on every run.
        var others = AllTips.Where(t => t.Addon is null).OrderBy(_ => Shuffle.Next()).ToList();
        _tips = new List<Tip>(); // one add-on tip, mixed in every second other
        // One general tip per pass, plus an add-on tip on every even pass while any remain. With
        // two add-on tips: general 0, add-on 0, general 1, general 2, add-on 1, general 3, and so
        // on; the loop keeps going past the general tips until every add-on tip is placed.
        for (var i = 0; i < others.Count || relevant.Count > 0; i++)
        {
            if (i < others.Count) _tips.Add(others[i]);
            if (relevant.Count > 0 && i % 2 == 0) { _tips.Add(relevant[0]); relevant.RemoveAt(0); }
        }

        var dots = E<StackPanel>("TipDots");
        dots.Children.Clear();
        for (var i = 0; i < _tips.Count; i++)
        {
            // Copied per pass, so each dot's handler jumps to its own tip rather than to the final
            // value of i.
            var at = i;
            var dot = new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(3.5), Margin = new Thickness(0, 0, 5, 0), Cursor = Cursors.Hand, Background = DotOff };
            dot.MouseLeftButtonUp += (_, _) => ShowTip(at);
            dots.Children.Add(dot);
        }

        E<Border>("TipBox").Visibility = Visibility.Visible;
        _tipTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _tipTimer.Tick += (_, _) => ShowTip(_tip + 1);
        // ShowTip runs before Start, so its restart check finds the timer off and skips it; Start
        // then begins the first full interval.
        ShowTip(0);
        _tipTimer.Start();
    }

    private void ShowTip(int index)
    {
        // With no tips there is nothing to show, and the modulo below would divide by zero.
        if (_tips.Count == 0) return;
        // Wraps both ways: with five tips, index -1 gives ((-1 % 5) + 5) % 5 = 4, and index 5
        // gives 0.
        _tip = ((index % _tips.Count) + _tips.Count) % _tips.Count;  // wraps both ways
        var tip = _tips[_tip];
        E<Border>("TipIcon").Child = SetupIcons.Make(tip.Icon, 24, Violet, strokeWidth: 2);
        E<TextBlock>("TipTitle").Text = tip.Title;
        E<TextBlock>("TipText").Text = tip.Text;

        var dots = E<StackPanel>("TipDots");
        for (var i = 0; i < dots.Children.Count; i++)
            ((Border)dots.Children[i]).Background = i == _tip ? DotOn : DotOff;

        // Restarts only a running timer, so a tip picked while the pointer is over the box stays
        // paused.
        if (_tipTimer is { IsEnabled: true }) { _tipTimer.Stop(); _tipTimer.Start(); }  // full 8s for each tip
    }

    /// <summary>
    /// Nulling the timer turns the hover handlers into no-ops once downloads are over.
    /// </summary>
    private void StopTips()
    {
        _tipTimer?.Stop(); _tipTimer = null;
        E<Border>("TipBox").Visibility = Visibility.Collapsed;
    }

    // Run a task, showing its progress and any error on the Working screen. Returns false
    // if it failed, so a short job (just the copy) can stop there; a job with more steps after it
    // (the add-ons) uses RunEachAsync instead.
    private async Task<bool> WorkAsync(string title, Action<IProgress<(double Fraction, string Status)>> work)
    {
        // The colour is reset because a previous failure left the status line red.
        var status = E<TextBlock>("Status"); status.Foreground = Grey;
        var bar = E<ProgressBar>("Bar"); bar.IsIndeterminate = false; bar.Value = 0;
        E<TextBlock>("WorkTitle").Text = title;
        ShowStep(Step.Working);
        // A placeholder action keeps the footer shape; the button is disabled right after, so it
        // can't be pressed.
        Buttons("Working…", () => { }, null, null);
        E<Button>("MainBtn").IsEnabled = false;

        // Progress is created on the UI thread, so each report from the worker runs its callback
        // there and can touch the bar and the text.
        var progress = new Progress<(double Fraction, string Status)>(p => { bar.Value = p.Fraction; status.Text = p.Status; });
        _busy = true;
        // The work runs on the thread pool, so the window keeps painting and moving during a long
        // copy.
        try { await Task.Run(() => work(progress)); return true; }
        catch (Exception e)
        {
            status.Foreground = Red;
            // For file and access errors a hint is added, asking the user to close the app, since
            // those errors can come from files the running app holds.
            status.Text = $"Something went wrong: {e.Message}" + (e is IOException or UnauthorizedAccessException ? " Close Prinotor if it's open, then try again." : "");
            // "Try again" restarts the current flow from its first page. The install flow keeps
            // its _want answers, while StartUninstall resets the uninstall answers.
            Buttons("Try again", () => { if (_uninstall) StartUninstall(); else StartInstall(); }, "Close", Close);
            return false;
        }
        finally { _busy = false; }
    }

    // One download or removal for RunEachAsync: the name its problems are keyed by, the title on
    // the Working screen, the work itself and what to do once it has worked.
    private sealed record Job(string Name, string Title, Func<IProgress<(double? Fraction, string Status)>, Task> Work, Action? OnDone = null);

    // Run a list of downloads one after another on the Working screen: each one gets its own
    // title, its own progress from 0 and its own step text underneath. An error in one doesn't
    // stop the rest. Whatever didn't work is returned keyed by its Name, with the message shown
    // next to it.
    private async Task<Dictionary<string, string>> RunEachAsync(IReadOnlyList<Job> tasks)
    {
        // An empty list returns at once without changing screens, so an uninstall with no helper
        // apps to remove goes straight to WorkAsync.
        var problems = new Dictionary<string, string>();
        if (tasks.Count == 0) return problems;

        _busy = true;
        ShowStep(Step.Working);
        Buttons("Working…", () => { }, null, null);
        E<Button>("MainBtn").IsEnabled = false;
        var bar = E<ProgressBar>("Bar");
        var status = E<TextBlock>("Status");
        status.Foreground = Grey;
        try
        {
            for (var i = 0; i < tasks.Count; i++)
            {
                var task = tasks[i];
                // With several jobs the title reads, for example, "Installing X (2 of 3)…"; a
                // single job gets just "Installing X…".
                E<TextBlock>("WorkTitle").Text = $"{task.Title}" + (tasks.Count > 1 ? $" ({i + 1} of {tasks.Count})…" : "…");

                // The text the download's own progress reports, wrapped with a running clock: the last
                // step name plus "(m:ss)" since it started. A step can run for minutes with no progress from
                // it fast enough to update the line, so the clock is rewritten every second and a slow
                // download looks different from a frozen window instead of identical.
                string step = "Starting…";
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // Minutes are whole minutes and seconds are padded: 125 seconds reads "(2:05)".
                void Show() => status.Text = $"{step}   ({(int)clock.Elapsed.TotalMinutes}:{clock.Elapsed.Seconds:00})";
                var tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                tick.Tick += (_, _) => Show();
                tick.Start();
                // Each job starts from an empty, moving bar, whatever the previous job left.
                bar.Value = 0; bar.IsIndeterminate = true;   // moves straight away, then with real progress once bytes flow
                Show();

                // Each task's download arrives as fractions that restart at 0 at its own start, so the bar
                // is switched between determinate (those fractions) and the indeterminate moving strip
                // (steps without a fraction) by whether there is one.
                Snapshot();   // first look at this add-on, so each screenshot shows its clock ticking
                var progress = new Progress<(double? Fraction, string Status)>(p =>
                {
                    // A report without a fraction switches to the moving strip; one with a
                    // fraction shows it, so the bar can change mode several times in one job.
                    bar.IsIndeterminate = p.Fraction == null;
                    if (p.Fraction is double f) bar.Value = f;
                    step = p.Status; Show();
                });
                // OnDone runs only after the work succeeds; for installs it records the add-on as
                // installed by setup.
                try { await Task.Run(() => task.Work(progress)); task.OnDone?.Invoke(); }
                catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or HttpRequestException)
                { problems[task.Name] = e.Message; }
                finally { tick.Stop(); }
            }
        }
        finally { bar.IsIndeterminate = false; _busy = false; }
        // Problem keys are job Names, which are add-on names for installs and helper program names
        // for removals.
        return problems;
    }

    // The add-ons, one after another, each with progress, a step and a clock of its own.
    private Task<Dictionary<string, string>> InstallAddonsAsync(IReadOnlyList<Addon> addons) =>
        RunEachAsync(addons.Select(a => new Job(a.Name, $"Installing {a.Name}",
            p => a.InstallAsync(p, CancellationToken.None), () => Addons.MarkInstalledBySetup(a.Id))).ToList());

    // The add-ons as rows on the finish screen: installed, or not yet with an Install button for
    // what can be installed from here and a copyable command for what needs a terminal.
    private void FillAddons(IReadOnlyDictionary<string, string>? problems = null)
    {
        // Rebuilt from scratch on each call, with one row for every add-on, not only the ones
        // offered.
        var list = E<StackPanel>("Extras");
        list.Children.Clear();
        foreach (var addon in Addons.All)
        {
            // Checked again for each row, so an add-on installed outside the wizard shows as
            // installed too.
            var installed = addon.IsInstalled();

            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var mark = new TextBlock
            {
                Text = installed ? "✓" : "•",
                Width = 18,
                FontWeight = FontWeights.Bold,
                Foreground = installed ? Green : new SolidColorBrush(Color.FromRgb(0xA3, 0x9D, 0xC9)),
            };
            DockPanel.SetDock(mark, Dock.Left);
            row.Children.Add(mark);
            // An installed add-on reads "installed"; one that isn't shows its tagline with a
            // lowered first letter, then its size.
            var note = new Run(installed ? "  installed" : "  " + Lower(addon.Tagline) + " · " + addon.Size) { Foreground = Grey };
            var text = new TextBlock
            {
                FontSize = 13,
                Inlines = { new Run(addon.Name) { FontWeight = FontWeights.SemiBold }, note },
            };
            // RunEachAsync keys problems by add-on name, so the lookup uses Name here as well;
            // only rows still not installed show a failure.
            if (!installed && problems is not null && problems.TryGetValue(addon.Name, out var why))
            { note.Text = "  couldn't install: " + why; note.Foreground = Red; }

            // A bar of its own, shown while this add-on is being installed from here.
            var rowBar = new ProgressBar { Height = 6, Minimum = 0, Maximum = 1, Margin = new Thickness(18, 2, 0, 4), Visibility = Visibility.Collapsed, Foreground = (Brush)_root.FindResource("Grad"), Background = new SolidColorBrush(Color.FromRgb(0xED, 0xE9, 0xFE)), BorderThickness = new Thickness(0) };

            if (!installed)
            {
                Button button;
                // Add-ons that can be installed from here get an Install button; the rest get
                // their helper program's command to copy.
                if (addon.CanInstall())
                {
                    button = new Button { Content = "Install", Style = (Style)_root.FindResource("Link"), ToolTip = $"Downloads and installs {addon.Name} ({addon.Size}) quietly", Margin = new Thickness(10, 0, 0, 0) };
                    button.Click += async (_, _) =>
                    {
                        // Allows one install at a time across every row, and keeps the window from
                        // closing while it runs.
                        if (_busy) return;
                        _busy = true;
                        button.IsEnabled = false;
                        note.Foreground = Grey;
                        rowBar.Value = 0;
                        rowBar.IsIndeterminate = true;
                        rowBar.Visibility = Visibility.Visible;
                        string step = $"Getting {addon.Name}…";
                        var clock = System.Diagnostics.Stopwatch.StartNew();
                        var tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                        void ShowStep() => note.Text = $"  {step}  ({(int)clock.Elapsed.TotalMinutes}:{clock.Elapsed.Seconds:00})";
                        tick.Tick += (_, _) => ShowStep();
                        tick.Start();
                        ShowStep();
                        // Created on the UI thread, so each report updates this row's bar and note
                        // there.
                        var progress = new Progress<(double? Fraction, string Status)>(p =>
                        {
                            step = p.Status;
                            rowBar.IsIndeterminate = p.Fraction == null;
                            if (p.Fraction is double f) rowBar.Value = f;
                            ShowStep();
                        });
                        try
                        {
                            // The download runs on the thread pool, so other rows and the window
                            // stay responsive.
                            await Task.Run(() => addon.InstallAsync(progress, CancellationToken.None));
                            Addons.MarkInstalledBySetup(addon.Id);   // so the uninstall page offers it
                            mark.Text = "✓"; mark.Foreground = Green;
                            note.Text = "  installed";
                            button.Visibility = Visibility.Collapsed;
                        }
                        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or HttpRequestException)
                        {
                            note.Text = "  couldn't install: " + e.Message;
                            note.Foreground = Red;
                            button.Content = "Try again";
                            button.IsEnabled = true;
                        }
                        finally
                        {
                            // Runs on success and failure alike: the clock stops, the row's bar
                            // hides, and other rows can install again.
                            tick.Stop();
                            rowBar.Visibility = Visibility.Collapsed;
                            _busy = false;
                        }
                    };
                }
                else
                {
                    // An add-on without a helper Program copies an empty command.
                    var command = addon.Program?.Command ?? "";
                    button = new Button { Content = "Copy command", Style = (Style)_root.FindResource("Link"), ToolTip = command, Margin = new Thickness(10, 0, 0, 0) };
                    // A busy clipboard throws COMException; the button then keeps saying "Copy
                    // command" so it can be pressed again.
                    button.Click += (_, _) => { try { Clipboard.SetText(command); button.Content = "Copied"; } catch (System.Runtime.InteropServices.COMException) { /* clipboard busy */ } };
                }
                // The button is docked right and added before the text, because a DockPanel lets
                // its last child fill the remaining width.
                DockPanel.SetDock(button, Dock.Right);
                row.Children.Add(button);
            }

            row.Children.Add(text);
            list.Children.Add(row);
            // The row's bar sits right under its row and stays collapsed until that row installs.
            list.Children.Add(rowBar);
        }
    }

    // ----- uninstall -----

    private static List<string> FindHoldingFolders()
    {
        var found = new List<string>();
        // The holding folder inside the data folder comes first, ahead of any drive roots.
        var here = Path.Combine(Installer.DataFolder, HoldingName);
        if (Directory.Exists(here)) found.Add(here);
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BRAMEDOR_SANDBOX"))) return found;   // a test stays inside its folder
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // A drive that isn't ready, such as an empty card reader, is skipped before its
                // root is touched.
                if (!drive.IsReady) continue;
                var candidate = Path.Combine(drive.RootDirectory.FullName, HoldingName);
                if (Directory.Exists(candidate)) found.Add(candidate);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* locked drive: ignore */ }
        }
        return found;
    }

    /// <summary>
    /// Returns 0 when the folder can't be read, which skips the Recently deleted page if every
    /// folder fails.
    /// </summary>
    private static int CountFiles(string folder)
    {
        try { return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Count(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// Both folders sit under the data folder and are counted together as the downloaded AI models.
    /// </summary>
    private static string ModelsFolder => Path.Combine(Installer.DataFolder, "models");
    private static string ToolsFolder => Path.Combine(Installer.DataFolder, "tools");

    /// <summary>
    /// Measures sizes and finds helper apps fresh on every call, then starts the uninstall pages
    /// from scratch.
    /// </summary>
    private void StartUninstall()
    {
        _uninstall = true;
        _removeData = _removeModels = _removeDeleted = false;
        _removeProgram.Clear();

        // The drives are scanned anew each time, so the page reflects what is there now.
        _deletedFolders = FindHoldingFolders();
        _deletedBytes = _deletedFolders.Sum(Addons.FolderBytes);
        _deletedFiles = _deletedFolders.Sum(CountFiles);
        _modelBytes = Addons.FolderBytes(ModelsFolder) + Addons.FolderBytes(ToolsFolder);
        // Data size is the whole data folder minus models, tools and its own holding folder,
        // floored at zero. Example: 500 MB in total, 300 MB of models and tools and 50 MB held
        // gives 150 MB.
        _dataBytes = Math.Max(0, Addons.FolderBytes(Installer.DataFolder) - _modelBytes - Addons.FolderBytes(Path.Combine(Installer.DataFolder, HoldingName)));
        // The size of the folder Addons.OllamaModels names, shown only beside that helper on the
        // helper apps page.
        _ollamaBytes = Addons.FolderBytes(Addons.OllamaModels);

        // Ids the setup itself installed, which decides both the default ticks and the notes on
        // the helper apps page.
        var auto = Addons.InstalledBySetup();
        _programs = Addons.All.Where(a => a.Program is not null && a.Program.IsInstalled()).ToList();
        foreach (var addon in _programs)
            // Ticked only for what BrameDor installed itself; one that needs administrator
            // approval to remove starts unticked.
            _removeProgram[addon.Id] = auto.Contains(addon.Id) && !addon.NeedsAdmin;

        // The Skip predicates run each time Go or StepText moves or counts, so choosing to remove
        // data on the data page makes the models page disappear.
        Begin(new()
        {
            new(ShowUninstallWelcome),
            new(ShowDataPage, () => !Directory.Exists(Installer.DataFolder)),
            new(ShowDeletedPage, () => _deletedFiles == 0),
            new(ShowModelsPage, () => _removeData || _modelBytes == 0),
            new(ShowProgramsPage, () => _programs.Count == 0),
            new(ShowUninstallSummary),
        });
    }

    /// <summary>
    /// True when an install exists for this user or when this copy runs from the install folder.
    /// </summary>
    private bool CanUninstall => Installer.IsInstalled || Installer.RunningFromInstall;

    private void ShowUninstallWelcome()
    {
        E<TextBlock>("Heading").Text = "Uninstall Prinotor";
        E<TextBlock>("Blurb").Text = CanUninstall
            ? "This removes the app and its shortcuts. Next, you choose whether to keep your Prinotor data and the extras that came with it."
            : "Prinotor isn't installed for this Windows user.";
        SetupIcons.Fill(E<TextBlock>("Where"), "[folder] " + Installer.InstallFolder, Violet);
        E<TextBlock>("NoAdmin").Visibility = Visibility.Collapsed;
        SetupIcons.Fill(E<TextBlock>("Keep"), "[image] Your photos, videos, music and documents are never touched", Violet);
        E<TextBlock>("PcLine").Visibility = Visibility.Collapsed;
        E<FrameworkElement>("Options").Visibility = Visibility.Collapsed;
        E<TextBlock>("NextHint").Text = "";

        ShowStep(Step.Choose);
        // True when this screen was reached through the link on the install welcome, not through
        // the flag or from the installed copy.
        var fresh = !Installer.RunningFromInstall
                    && !Environment.GetCommandLineArgs().Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase));
        // Back rebuilds the install pages through StartInstall, which keeps the earlier add-on
        // answers held in _want.
        Buttons("Next", Next, fresh ? "Back" : "Cancel", fresh ? StartInstall : Close);
        // With nothing to uninstall, Next is disabled and only the second button works.
        E<Button>("MainBtn").IsEnabled = CanUninstall;
    }

    private void ShowDataPage()
    {
        // The yes button means keep, so the saved answer and the callback are both inverted
        // against _removeData.
        ShowPage(StepText("Uninstall"), "disk", "Prinotor's own data", "Your library list, tags, people, notes, playlists and settings",
            "This is what Prinotor knows about your files: which folders are libraries, the tags and names you added, albums, playlists, what you watched, and your settings. Keep it, and if you install Prinotor again it picks up right where you left off. (Recently deleted is a separate choice, next.)",
            "[box] Size: " + Addons.SizeText(_dataBytes) + "   ·   " + Installer.DataFolder,
            (Verdict.Recommended, "Your own files are safe either way", "Photos, videos, music and documents in your folders are never touched, whatever you choose here."),
            "Keep it — handy if you install Prinotor again", "Remove it — start from scratch next time",
            chosen: !_removeData, chosen => _removeData = !chosen);
        Buttons("Next", Next, "Back", Back, "Cancel", Close);
    }

    private void ShowDeletedPage()
    {
        // Formatted once and reused in the tagline, the button texts and the confirmation box.
        var size = Addons.SizeText(_deletedBytes);
        ShowPage(StepText("Uninstall"), "trash", "Recently deleted", $"{_deletedFiles:N0} deleted file(s) you can still get back · {size}",
            "These are files you deleted in Prinotor that haven't gone for good yet. They're kept in hidden \".prinotor-deleted\" folders on your drives. Keep them, and they stay there: if you install Prinotor again (and keep its data) they're back in Settings › Recently deleted; otherwise you can still find them in those folders with File Explorer.",
            "[box] Size: " + size + "   ·   " + string.Join(", ", _deletedFolders.Select(f => Path.GetPathRoot(f)!.TrimEnd('\\')).Distinct()),
            (Verdict.Optional, "Deleting them can't be undone", "If you choose to delete them, Prinotor asks once more before anything happens."),
            $"Keep them — you can still get them back", $"Delete them for good — frees {size}; they can't be restored",
            chosen: !_removeDeleted, chosen => _removeDeleted = !chosen);
        // Next asks for confirmation only when deleting was chosen; keeping goes straight on.
        Buttons("Next", () =>
        {
            // Permanent, so it gets one plain question first. During a scripted walk-through,
            // BRAMEDOR_CONFIRM answers it instead.
            if (_removeDeleted)
            {
                bool sure;
                var walking = Environment.GetEnvironmentVariable("BRAMEDOR_WALK");
                // During a scripted walk no dialog is shown; only the exact value "yes" in
                // BRAMEDOR_CONFIRM counts as agreement.
                if (!string.IsNullOrEmpty(walking))
                    sure = Environment.GetEnvironmentVariable("BRAMEDOR_CONFIRM") == "yes";
                else
                    sure = MessageBox.Show(this, $"Delete {_deletedFiles:N0} file(s) in Recently deleted ({size}) for good?\n\nThey can't be restored afterwards, by Prinotor or by Windows.", "Delete for good?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
                // A refusal resets the answer, checks Keep again, and stays on this page.
                if (!sure) { _removeDeleted = false; E<RadioButton>("OptYes").IsChecked = true; return; }
            }
            Next();
        }, "Back", Back, "Cancel", Close);
    }

    private void ShowModelsPage()
    {
        // Here the yes button means remove, so the answer maps straight to _removeModels; default
        // gives a null advice, which hides the advice box.
        ShowPage(StepText("Uninstall"), "cpu", "AI models Prinotor downloaded", "Face recognition, smart search and photo editing",
            "Prinotor downloaded these to recognise faces, search photos by description and edit photos. They take space but nothing else. If you install Prinotor again and want them back, it downloads them again.",
            "[box] Size: " + Addons.SizeText(_modelBytes),
            default,
            $"Remove them — frees {Addons.SizeText(_modelBytes)}", "Keep them — no download if you install Prinotor again",
            chosen: _removeModels, chosen => _removeModels = chosen);
        Buttons("Next", Next, "Back", Back, "Cancel", Close);
    }

    // One page, one checkbox per helper app Prinotor needed, so a tool another program on this PC
    // may also use can be kept while the rest go.
    private void ShowProgramsPage()
    {
        // Read again on each show, for the note under each checkbox.
        var auto = Addons.InstalledBySetup();
        // Empty labels and a do-nothing callback go through ShowPage only to draw the shared
        // header; the radios are hidden right after.
        ShowPage(StepText("Uninstall"), "wrench", "Helper apps", "Free apps Prinotor uses, installed separately",
            "These are separate apps. Other programs on this PC may use them too, so only tick the ones you don't need any more. Ticked for you: the ones BrameDor installed.",
            null, default,
            "", "", chosen: true, chosen => { });

        var yesButton = E<RadioButton>("OptYes");
        var noButton = E<RadioButton>("OptNo");
        yesButton.Visibility = noButton.Visibility = Visibility.Collapsed;

        var checks = E<StackPanel>("PageChecks");
        checks.Children.Clear();
        foreach (var addon in _programs)
        {
            var extra = addon.Program!;
            // The note says who installed the helper, and adds the model size for that one helper
            // and an administrator notice when NeedsAdmin is set.
            var note = (auto.Contains(addon.Id) ? "installed by BrameDor" : "was already on this PC, or added later") +
                       (extra == Extras.Ollama && _ollamaBytes > 0 ? " · also removes its AI models (" + Addons.SizeText(_ollamaBytes) + ")" : "") +
                       (addon.NeedsAdmin ? " · asks for admin approval; keep it if you still have vaults to open" : "");
            // IsChecked is set before the handlers are attached, so drawing the saved answer
            // writes nothing back.
            var box = new CheckBox
            {
                IsChecked = _removeProgram[addon.Id],
                Margin = new Thickness(0, 6, 0, 6),
                Content = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Inlines = { new Run("Remove " + extra.Name) { FontWeight = FontWeights.SemiBold }, new Run("  for " + extra.What) { Foreground = Grey }, new LineBreak(), new Run(note) { Foreground = Grey, FontSize = 12.5 } },
                },
            };
            // Each checkbox writes its own entry in _removeProgram, so the helpers are decided
            // independently.
            box.Checked += (_, _) => _removeProgram[addon.Id] = true;
            box.Unchecked += (_, _) => _removeProgram[addon.Id] = false;
            checks.Children.Add(box);
        }
        Buttons("Next", Next, "Back", Back, "Cancel", Close);
    }

    /// <summary>
    /// Recomputed on each access; an add-on without an entry counts as kept.
    /// </summary>
    private List<Addon> ProgramsToRemove => _programs.Where(a => _removeProgram.TryGetValue(a.Id, out var yes) && yes).ToList();

    private void ShowUninstallSummary()
    {
        E<TextBlock>("SumTitle").Text = "Ready to uninstall";
        E<TextBlock>("SumBlurb").Text = "Here's what happens when you press Uninstall.";
        var list = E<StackPanel>("SumList");
        list.Children.Clear();
        list.Children.Add(Line("✗  Remove the Prinotor app and its shortcuts", bold: true));
        // The data line appears only when the data folder exists; removing data also counts the
        // model bytes, since those folders sit inside it.
        if (Directory.Exists(Installer.DataFolder))
            list.Children.Add(_removeData
                ? Line($"✗  Remove Prinotor's data and downloaded AI models ({Addons.SizeText(_dataBytes + _modelBytes)})")
                : Line($"✓  Keep Prinotor's data ({Addons.SizeText(_dataBytes)})", Grey));
        if (_deletedFiles > 0)
            list.Children.Add(_removeDeleted
                ? Line($"✗  Delete {_deletedFiles:N0} file(s) in Recently deleted for good ({Addons.SizeText(_deletedBytes)})", Red, bold: true)
                : Line($"✓  Keep Recently deleted ({_deletedFiles:N0} file(s), {Addons.SizeText(_deletedBytes)})", Grey));
        // A separate models line appears only when data is kept and some models exist, matching
        // the models page's Skip predicate.
        if (!_removeData && _modelBytes > 0)
            list.Children.Add(_removeModels
                ? Line($"✗  Remove the downloaded AI models ({Addons.SizeText(_modelBytes)})")
                : Line($"✓  Keep the downloaded AI models ({Addons.SizeText(_modelBytes)})", Grey));
        // Every helper found is listed, either removed or kept, so nothing happens that the list
        // doesn't show.
        foreach (var addon in _programs)
            list.Children.Add(ProgramsToRemove.Contains(addon)
                ? Line($"✗  Remove {addon.Program!.Name}")
                : Line($"✓  Keep {addon.Program!.Name}", Grey));
        E<TextBlock>("SumNote").Foreground = Grey;
        SetupIcons.Fill(E<TextBlock>("SumNote"), "[image] Your photos, videos, music and documents are never touched.", Violet);

        ShowStep(Step.Summary);
        Buttons("Uninstall", () => _ = UninstallAsync(), "Back", Back, "Cancel", Close);
    }

    private async Task UninstallAsync()
    {
        // The answers are copied into locals before any await, so nothing done on the screens
        // later can change what gets removed.
        var removeData = _removeData;
        // Models are removed on their own only when the data is kept.
        var removeModels = _removeModels && !removeData;
        var removeDeleted = _removeDeleted;
        // A copy of the folder list, used both for deleting and for the finish text.
        var holding = _deletedFolders.ToList();

        // Helper apps are removed first, each on its own Working screen; their failures are
        // collected, not fatal.
        var problems = await RunEachAsync(ProgramsToRemove.Select(a => new Job(a.Program!.Name, $"Removing {a.Program!.Name}",
            p => Addons.RemoveProgramAsync(a.Program!, p))).ToList());

        // On failure WorkAsync has already shown the error and "Try again", so the helper app
        // problems collected above are never shown.
        if (!await WorkAsync("Uninstalling Prinotor…", progress =>
        {
            // Permanently removing already-deleted files can take a while, so it reports a status
            // line of its own.
            if (removeDeleted)
            {
                // Fixed small fractions mark these early steps before Installer.Uninstall reports
                // its own progress.
                progress.Report((0.03, "Deleting Recently deleted for good…"));
                // A folder that is in use or refused stays where it is, and the uninstall carries
                // on.
                foreach (var folder in holding)
                    try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* in use: left where it is */ }
            }
            if (removeModels)
            {
                progress.Report((0.05, "Removing the downloaded AI models…"));
                // Errors deleting these folders are not caught here, so WorkAsync's catch shows
                // them and the uninstall stops there.
                foreach (var folder in new[] { ModelsFolder, ToolsFolder })
                    if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            }
            // Passes the holding folder's name unless Recently deleted is being emptied, in which
            // case it passes null.
            Installer.Uninstall(removeData, progress, removeDeleted ? null : new[] { HoldingName });
        })) return;  // that task already showed its own error on the Working screen

        E<TextBlock>("DoneTitle").Text = "Prinotor is uninstalled";
        // With no holding folders found, the finish text says nothing about Recently deleted.
        E<TextBlock>("DoneText").Text = (removeData
            ? "The app, its shortcuts and its data are gone. Your photos, videos and music were never touched."
            : $"Your libraries, tags and settings are still in {Installer.DataFolder}, in case you install Prinotor again.")
            + (holding.Count == 0 ? "" : removeDeleted ? " Recently deleted was emptied." : " Recently deleted was kept, in hidden \".prinotor-deleted\" folders.");

        var extras = E<FrameworkElement>("ExtrasBox");
        // Each helper that failed to go is listed by name with its error, so it can be removed by
        // hand.
        if (problems.Count > 0)
        {
            E<TextBlock>("ExtrasTitle").Text = "Couldn't remove everything";
            E<TextBlock>("ExtrasNote").Text = "Remove these from Windows Settings › Apps › Installed apps:";
            var leftovers = E<StackPanel>("Extras");
            leftovers.Children.Clear();
            foreach (var problem in problems)
                leftovers.Children.Add(Line($"•  {problem.Key}: {problem.Value}", Red));
            extras.Visibility = Visibility.Visible;
        }
        else
            extras.Visibility = Visibility.Collapsed;

        ShowStep(Step.Finished);
        // Only Close is offered, since there is no install left to open.
        Buttons("Close", Close, null, null);
    }
}
