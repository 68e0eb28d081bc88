/*
 * Builds a borderless WPF window where the user picks a game and temporarily blocks chosen server
 * addresses through FirewallRules, under rule names that all begin with one shared prefix. Rocket
 * League takes addresses typed into a text box. Overwatch 2 regions are fetched as JSON over HTTP
 * and shown as check boxes. Every firewall call runs on a worker task behind a one-permit
 * semaphore. A half-second timer watches the game processes and calls RemoveAll for a game that
 * was seen running and has since exited. Closing hides the window to a tray icon, and only the
 * tray's Exit clears every prefixed rule and really closes.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Drawing;
using System.Windows.Threading;
using System;
using System.Linq;
using System.Collections.Generic;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using MessageBox = System.Windows.MessageBox;
using FontFamily = System.Windows.Media.FontFamily;
using Cursors = System.Windows.Input.Cursors;
using ImageSource = System.Windows.Media.ImageSource;
using Point = System.Windows.Point;
using Binding = System.Windows.Data.Binding;
using RelativeSource = System.Windows.Data.RelativeSource;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Nightfall;

public sealed class MainWindow : Window
{
    /// <summary>
    /// The NIGHTFALL_REGIONS_URL environment variable can replace the region list address; when it
    /// is unset, the built-in address is used.
    /// </summary>
    private static readonly string ApiUrl = Environment.GetEnvironmentVariable("NIGHTFALL_REGIONS_URL") ?? "https://regions.example/dropship/ips.json";
    /// <summary>
    /// Every rule name built here starts with Prefix, and the per-game names extend it with "RL-"
    /// or "OW-". RemoveAll(Prefix) at startup and exit therefore covers both games, while each game
    /// page passes only its own longer prefix. The colours are the shared palette that Paint
    /// switches between.
    /// </summary>
    private const string Prefix = "Nightfall-Temp-"; private static readonly System.Windows.Media.Color Ink=System.Windows.Media.Color.FromRgb(5,5,7),Panel=System.Windows.Media.Color.FromRgb(16,16,20),Muted=System.Windows.Media.Color.FromRgb(154,154,164),White=System.Windows.Media.Color.FromRgb(244,244,248),Purple=System.Windows.Media.Color.FromRgb(176,105,255);
    private readonly Grid root = new Grid(), content=new Grid();
    private readonly Canvas snow=new Canvas();
    /// <summary>
    /// Snow moves every 32 ms, about 31 ticks a second. The game monitor polls processes every 500
    /// ms.
    /// </summary>
    private readonly DispatcherTimer snowTimer = new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(32)}, gameMonitorTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(500)}; private readonly Random random = new Random();
    /// <summary>
    /// Each flake keeps its own vertical and sideways step, in pixels per tick, fixed when it is
    /// created.
    /// </summary>
    private readonly List<(Ellipse E,double Speed,double Drift)> flakes=new List<(Ellipse E,double Speed,double Drift)>();
    /// <summary>
    /// owChecks, owAddresses and owNames share one key, the region's bit or its title when no bit
    /// is given. They are cleared and refilled together on each Overwatch visit. HTTP requests give
    /// up after 12 seconds.
    /// </summary>
    private readonly Dictionary<string, CheckBox> owChecks = new Dictionary<string, CheckBox>(); private readonly Dictionary<string, string> owAddresses = new Dictionary<string, string>(), owNames = new Dictionary<string, string>(); private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// These start as placeholders. NewGameShell and RocketPage replace them with the controls of
    /// the page being built, so Status and ActivateRocket work on the most recently built
    /// instances.
    /// </summary>
    private TextBlock status = new TextBlock { Text = "Choose a game to get started" }; private TextBox addressBox = new TextBox { Text = "Paste ME6 server IP addresses here, one per line", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap }; private CheckBox me6Check = new CheckBox { Content = "Block ME6", IsChecked = true };
    private WrapPanel owList=new WrapPanel();
    /// <summary>
    /// For each game, BlockArmed means rules were applied, and WasRunning means its process has
    /// been seen since arming. CheckGameExit calls RemoveAll only when both are true and the
    /// process is gone. checkingGameExit stops one tick's check from overlapping another.
    /// </summary>
    private bool rocketBlockArmed, rocketWasRunning, overwatchBlockArmed, overwatchWasRunning, checkingGameExit;
    /// <summary>
    /// One permit serializes every firewall call. Button handlers and the monitor take it with
    /// Wait(0) and simply return when it is held. Exit cleanup instead waits for it, so cleanup
    /// starts only after the running operation releases it.
    /// </summary>
    private readonly SemaphoreSlim firewallGate = new SemaphoreSlim(1,1);
    /// <summary>
    /// closing marks exit cleanup in progress. closeReady lets the final Close pass through the
    /// Closing handler. exitRequested separates the tray's Exit from a plain close, which only
    /// hides the window.
    /// </summary>
    private bool closing, closeReady, exitRequested;
    private System.Windows.Forms.NotifyIcon? trayIcon;
    private System.Drawing.Icon? trayImage;
    /// <summary>
    /// Kept so UpdateBlockButtons can repaint these buttons after each operation. They stay null
    /// until the matching page has been built.
    /// </summary>
    private Button? rocketApplyButton, owApplyButton, owMenaButton;
    /// <summary>
    /// Buttons of the page on screen. ActionButton fills this list and NewGameShell clears it.
    /// </summary>
    private readonly List<Button> actionButtons=new List<Button>();
    /// <summary>
    /// Holds each button's enabled state from just before SetButtonsBusy(true).
    /// SetButtonsBusy(false) restores it, so buttons that were disabled stay disabled.
    /// </summary>
    private readonly Dictionary<Button,bool> enabledBeforeBusy=new Dictionary<Button,bool>();
    public MainWindow()
    {
        // WindowStyle None plus WindowChrome keeps a 7-pixel resize border. The 40-pixel caption
        // height matches the title bar row added below.
        Title="Nightfall 1.1 | Ixnovik"; Width=1360; Height=860; MinWidth=1050; MinHeight=700; WindowStartupLocation=WindowStartupLocation.CenterScreen; WindowStyle=WindowStyle.None; ResizeMode=ResizeMode.CanResize; WindowChrome.SetWindowChrome(this,new WindowChrome{CaptionHeight=40,ResizeBorderThickness=new Thickness(7),CornerRadius=new CornerRadius(0),GlassFrameThickness=new Thickness(0),UseAeroCaptionButtons=false});
        // The cursor comes from an animated cursor resource. ForceCursor makes it override cursors
        // set on child elements, including the hand cursor of buttons and cards.
        Background=new SolidColorBrush(Ink); Foreground=new SolidColorBrush(White); using(var stream=Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Nightfall.ani")).Stream) Cursor=new Cursor(stream,true); ForceCursor=true; FontFamily=new FontFamily(new Uri("pack://application:,,,/"),"./Assets/Fonts/#Monocraft"); Icon=new BitmapImage(new Uri("pack://application:,,,/Assets/Nightfall-taskbar.png")); TextOptions.SetTextFormattingMode(this,TextFormattingMode.Display); TextOptions.SetTextRenderingMode(this,TextRenderingMode.ClearType);
        // The snow canvas spans both rows above the content, and the title bar is added last so it
        // draws on top. Snow ignores hit testing, so clicks reach the page beneath it.
        Content=root; root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(40)}); root.RowDefinitions.Add(new RowDefinition()); Grid.SetRow(content,1); Grid.SetRow(snow,0); Grid.SetRowSpan(snow,2); root.Children.Add(content); root.Children.Add(snow); root.Children.Add(BuildTitleBar()); snow.IsHitTestVisible=false;
        // Creates 88 flakes 2 to 4 pixels across (Next excludes its upper bound) with alpha 75 to
        // 179. Each falls 0.55 to 2.25 and drifts between -0.35 and 0.35 pixels per tick. No
        // position is set here, so DriftSnow sees NaN and places each flake on its first tick.
        for(int i=0;i<88;i++){var e=new Ellipse{Width=random.Next(2,5),Height=random.Next(2,5),Fill=new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)random.Next(75,180),255,255,255))}; flakes.Add((e,.55+random.NextDouble()*1.7,(random.NextDouble()-.5)*.7)); snow.Children.Add(e);}
        snowTimer.Tick+=(_,_)=>DriftSnow(); snowTimer.Start();
        // A tick that arrives while another firewall operation holds the gate does nothing, and
        // the next tick tries again.
        gameMonitorTimer.Tick+=async(_,_)=>await CheckGameExit(); gameMonitorTimer.Start();
        CreateTrayIcon();
        // Pauses the snow while the window is hidden in the tray and resumes it when the window is
        // shown.
        IsVisibleChanged += (_, _) => { if(IsVisible) snowTimer.Start(); else snowTimer.Stop(); };
        // Without a requested exit, closing only hides the window. On Exit, the monitor stops and
        // the handler waits for the gate. It then calls RemoveAll(Prefix) on a worker task. If
        // that returns false, the flags reset, monitoring resumes and the window reappears with
        // the error in its status line. On success, closeReady is set and Close runs again, which
        // this handler now lets through.
        Closing+=async(_,e)=>{if(closeReady)return; e.Cancel=true; if(!exitRequested){Hide();return;} if(closing)return; closing=true; gameMonitorTimer.Stop(); await firewallGate.WaitAsync(); try{if(!await Task.Run(()=>FirewallRules.RemoveAll(Prefix))){closing=false;exitRequested=false;gameMonitorTimer.Start();RestoreFromTray();Status("Cleanup failed: "+FirewallRules.LastError);return;}closeReady=true;Close();}finally{firewallGate.Release();}};
        // Runs only after a close that passed the Closing handler. It hides and disposes the tray
        // icon, its menu and icon image, and the HTTP client.
        Closed+=(_,_)=>{snowTimer.Stop(); gameMonitorTimer.Stop(); if(trayIcon!=null){trayIcon.Visible=false;trayIcon.ContextMenuStrip?.Dispose();trayIcon.Dispose();}trayImage?.Dispose();http.Dispose();};
        // Clears any rules left under the prefix before the home page appears. This call runs on
        // the UI thread and its result is not checked.
        FirewallRules.RemoveAll(Prefix); Home();
    }

    private void CreateTrayIcon()
    {
        // The resource stream and the icon read from it are disposed when this method returns.
        // That is why a clone is kept in trayImage, which Closed disposes.
        using var stream=Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Nightfall-taskbar.ico")).Stream;
        using var icon=new System.Drawing.Icon(stream);
        trayImage=(System.Drawing.Icon)icon.Clone();
        var menu=new System.Windows.Forms.ContextMenuStrip();
        // Tray handlers go through Dispatcher.Invoke so window calls run on the window's
        // dispatcher.
        menu.Items.Add("Open",null,(_,_)=>Dispatcher.Invoke(RestoreFromTray));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        // Sets exitRequested before Close, so the Closing handler runs cleanup instead of hiding
        // the window.
        menu.Items.Add("Exit",null,(_,_)=>Dispatcher.Invoke(()=>{exitRequested=true;Close();}));
        trayIcon=new System.Windows.Forms.NotifyIcon{Icon=trayImage,Text="Nightfall",ContextMenuStrip=menu,Visible=true};
        trayIcon.MouseClick+=(_,e)=>{if(e.Button==System.Windows.Forms.MouseButtons.Left){Dispatcher.Invoke(RestoreFromTray);}};
    }
    /// <summary>
    /// Shows a hidden window, undoes a minimize and brings it to the front. It is used by the
    /// tray's Open, a left click on the tray icon, and a failed exit cleanup.
    /// </summary>
    private void RestoreFromTray()
    {
        Show();
        if(WindowState==WindowState.Minimized)WindowState=WindowState.Normal;
        Activate();
    }

    private void DriftSnow()
    {
        // A flake with no position yet (NaN top), or one more than 5 pixels past the bottom,
        // restarts at a random x just above the top edge. Every flake then moves by its drift and
        // speed. Math.Max(1, ActualWidth) keeps the range positive before layout gives the window
        // a width. Sideways drift is never wrapped; only the bottom edge recycles a flake.
        foreach(var flake in flakes){var e=flake.E;var left=Canvas.GetLeft(e);var top=Canvas.GetTop(e);if(double.IsNaN(top)||top>ActualHeight+5){left=random.NextDouble()*Math.Max(1,ActualWidth);top=-5;}Canvas.SetLeft(e,left+flake.Drift);Canvas.SetTop(e,top+flake.Speed);}
    }

    /// <summary>
    /// Swaps the content row to a new page. With an image, it first lays down the wallpaper at 47%
    /// opacity and a black layer of alpha 150 behind the page.
    /// </summary>
    private void SetPage(UIElement page,string? image=null)
    {
        content.Children.Clear();
        if(image!=null){var wallpaper=new Image{Source=new BitmapImage(new Uri("pack://application:,,,/Assets/"+image)),Stretch=Stretch.UniformToFill,Opacity=.47};content.Children.Add(wallpaper);content.Children.Add(new Border{Background=new SolidColorBrush(System.Windows.Media.Color.FromArgb(150,0,0,0))});}
        content.Children.Add(page);
    }
    private void Home()
    {
        // Builds the game picker. Each card's click builds that game's page from scratch.
        var grid=new Grid{Margin=new Thickness(74,34,74,42)};
        grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});grid.RowDefinitions.Add(new RowDefinition());grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        var heroTop=new Grid();
        // Equal star columns on both sides keep the pill centred in the window whatever width the
        // branding takes.
        heroTop.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        heroTop.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        heroTop.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        var branding=new StackPanel{HorizontalAlignment=HorizontalAlignment.Left};
        branding.Children.Add(LabelText("N I G H T F A L L",16,White,true));
        Grid.SetColumn(branding,0);heroTop.Children.Add(branding);
        var pill=new Border{BorderBrush=new SolidColorBrush(System.Windows.Media.Color.FromRgb(48,48,54)),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(30),Padding=new Thickness(15,8,15,8)};
        // LabelText raises the requested size of 10 to its minimum of 12.
        pill.Child=LabelText("●  TEMPORARY MODE",10,Muted,true);
        pill.HorizontalAlignment=HorizontalAlignment.Center;
        Grid.SetColumn(pill,1);heroTop.Children.Add(pill);
        Grid.SetRow(heroTop,0);grid.Children.Add(heroTop);
        var hero=new StackPanel{VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center,Width=890};
        hero.Children.Add(LabelText("Choose your game",48,White,true,TextAlignment.Center));
        hero.Children.Add(LabelText("Keep the servers you don’t want out of your next match.",16,Muted,false,TextAlignment.Center,new Thickness(0,8,0,35)));
        var games=new UniformGrid{Columns=2,Rows=1};
        games.Children.Add(GameCard("ROCKET LEAGUE","ME6 · Single server","rocket-league-icon.png","rocket-league-wallpaper.png",Purple,()=>RocketPage()));
        games.Children.Add(GameCard("OVERWATCH 2","Region-by-region control","overwatch-icon.png","overwatch-wallpaper.png",System.Windows.Media.Color.FromRgb(239,145,67),()=>OverwatchPage()));
        hero.Children.Add(games);
        Grid.SetRow(hero,1);grid.Children.Add(hero);
        SetPage(grid);
    }
    private Grid BuildTitleBar()
    {
        // Builds the title bar for the first root row, with branding on the left and caption
        // buttons on the right.
        var bar = new Grid {Height=40, Background=new SolidColorBrush(Ink)};
        bar.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});bar.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});bar.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        var brand = new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(16,0,0,0)};
        brand.Children.Add(new Image{Source=new BitmapImage(new Uri("pack://application:,,,/Assets/Nightfall-icon.png")),Width=24,Height=24,Stretch=System.Windows.Media.Stretch.Uniform,Margin=new Thickness(0,0,8,0)});
        brand.Children.Add(LabelText("Nightfall  |  Ixnovik",16,White,true));
        Grid.SetColumn(brand,0);bar.Children.Add(brand);
        var buttons = new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
        var minimize = CaptionButton("−"); minimize.Click+=(_,_)=>WindowState=WindowState.Minimized; buttons.Children.Add(minimize);
        var maximize = CaptionButton("□"); maximize.Click+=(_,_)=>ToggleMaximize(); buttons.Children.Add(maximize);
        // Close goes through the Closing handler, which hides the window to the tray unless the
        // tray's Exit set exitRequested.
        var close = CaptionButton("×"); close.Click+=(_,_)=>Close(); buttons.Children.Add(close);
        Grid.SetColumn(buttons,2); bar.Children.Add(buttons);
        // A double click toggles maximize. A single press with the left button still down starts
        // DragMove.
        bar.MouseLeftButtonDown+=(_,e)=>{if(e.ClickCount==2)ToggleMaximize();else if(e.ButtonState==MouseButtonState.Pressed)DragMove();};
        return bar;
    }
    private void ToggleMaximize()
    {
        WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;
    }
    private static Button CaptionButton(string text)
    {
        // Focusable is off, so clicking a caption button does not take keyboard focus from the
        // page.
        var b=new Button{Content=text,Width=46,Height=40,Padding=new Thickness(0),FontFamily=new FontFamily("Segoe UI Symbol"),FontSize=14,Foreground=new SolidColorBrush(White),Background=System.Windows.Media.Brushes.Transparent,BorderThickness=new Thickness(0),Focusable=false,Cursor=Cursors.Hand};
        // These buttons sit inside the WindowChrome caption area, which otherwise keeps their
        // mouse input for itself. Marking them hit-test visible in chrome lets them receive
        // clicks.
        WindowChrome.SetIsHitTestVisibleInChrome(b,true);return b;
    }
    private UIElement GameCard(string title,string subtitle,string logo,string image,System.Windows.Media.Color accent,Action click)
    {
        // The card reacts to a left mouse-up on its border rather than acting as a Button.
        // ClipToBounds keeps the wallpaper inside the rounded corners.
        var border=new Border{Height=300,Margin=new Thickness(9),CornerRadius=new CornerRadius(18),BorderThickness=new Thickness(1),BorderBrush=new SolidColorBrush(System.Windows.Media.Color.FromRgb(53,53,60)),Background=new SolidColorBrush(System.Windows.Media.Color.FromRgb(12,12,14)),ClipToBounds=true,Cursor=Cursors.Hand};
        var panel=new Grid();
        var wall=new Image{Source=new BitmapImage(new Uri("pack://application:,,,/Assets/"+image)),Stretch=Stretch.UniformToFill,Opacity=.53}; panel.Children.Add(wall);
        // An angle of 90 gives a vertical gradient, from nearly clear at the top to nearly opaque
        // black at the bottom, so the caption text stays readable.
        panel.Children.Add(new Border{Background=new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromArgb(20,0,0,0),System.Windows.Media.Color.FromArgb(235,0,0,0),90)});
        var icon=new Border{Width=72,Height=72,CornerRadius=new CornerRadius(14),Background=new SolidColorBrush(Ink),BorderBrush=new SolidColorBrush(System.Windows.Media.Color.FromArgb(110,accent.R,accent.G,accent.B)),BorderThickness=new Thickness(1),HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(23)};
        icon.Child=new Image{Source=new BitmapImage(new Uri("pack://application:,,,/Assets/"+logo)),Width=64,Height=64,Stretch=System.Windows.Media.Stretch.Uniform,Margin=new Thickness(3)}; panel.Children.Add(icon);
        var copy=new StackPanel{VerticalAlignment=VerticalAlignment.Bottom,Margin=new Thickness(25,0,25,24)};
        copy.Children.Add(LabelText(subtitle.ToUpperInvariant(),10,new SolidColorBrush(accent),true));
        var row=new DockPanel {Margin=new Thickness(0,7,0,0)};
        var col=new StackPanel();col.Children.Add(LabelText(title,23,White,true));col.Children.Add(LabelText("Open controls",12,Muted));
        row.Children.Add(col);var arrow=LabelText("↗",22,White,true);DockPanel.SetDock(arrow,Dock.Right);row.Children.Add(arrow);
        copy.Children.Add(row);
        panel.Children.Add(copy);border.Child=panel;border.MouseLeftButtonUp+=(_,_)=>click();return border;
    }
    private void RocketPage()
    {
        // Each visit rebuilds the page and replaces me6Check and addressBox with new controls, so
        // edits from an earlier visit are not kept.
        var root=NewGameShell("ROCKET LEAGUE","ME6 SERVER CONTROL","rocket-league-wallpaper.png");
        var left=new StackPanel{Width=660,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(74,10,0,0)};
        left.Children.Add(LabelText("Keep ME6 out of matchmaking",36,White,true));
        left.Children.Add(LabelText("Only ME6 is selected. Other Rocket League regions stay available.",14,Muted,false,TextAlignment.Left,new Thickness(0,8,0,25)));
        var panel=new Border{Background=new SolidColorBrush(System.Windows.Media.Color.FromArgb(210,13,13,16)),BorderBrush=new SolidColorBrush(System.Windows.Media.Color.FromRgb(50,50,57)),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(16),Padding=new Thickness(22)}; var p=new StackPanel(); panel.Child=p;
        me6Check = new CheckBox{Content="  Block ME6",IsChecked=true,Foreground=new SolidColorBrush(White),FontSize=17,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,8)};p.Children.Add(me6Check);
        addressBox = new TextBox{AcceptsReturn=true,Height=108,Text="34.164.0.0/16\n34.165.0.0/16\n35.252.0.0/16",FontSize=13,Foreground=new SolidColorBrush(White),Background=new SolidColorBrush(System.Windows.Media.Color.FromRgb(8,8,10)),BorderBrush=new SolidColorBrush(System.Windows.Media.Color.FromRgb(50,50,58)),BorderThickness=new Thickness(1),Padding=new Thickness(12),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,TextWrapping=TextWrapping.Wrap}; addressBox.ToolTip="Paste server IP addresses or CIDR ranges, one per line"; p.Children.Add(addressBox);
        var row=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,14,0,0)};
        // Pasting replaces the whole text rather than appending. Nothing happens when the
        // clipboard holds no text.
        var paste=ActionButton("PASTE ADDRESSES",false); paste.Click+=(_,_)=>{if(Clipboard.ContainsText())addressBox.Text=Clipboard.GetText();}; row.Children.Add(paste);
        p.Children.Add(row);
        left.Children.Add(panel);
        left.Children.Add(LabelText("3 ME6 address ranges are preloaded from your list. You can edit them before activating.",11,System.Windows.Media.Color.FromRgb(240,190,128),false,TextAlignment.Left,new Thickness(0,12,0,0)));
        // This button has an accent, so a click also paints it active and bursts before
        // ActivateRocket runs. rocketApplyButton lets UpdateBlockButtons repaint it to match
        // rocketBlockArmed.
        var apply = ActionButton("ACTIVATE TEMPORARY BLOCK",true,Purple);rocketApplyButton=apply; apply.Margin=new Thickness(0,21,0,0); apply.Click+=async(_,_)=>await ActivateRocket(); left.Children.Add(apply);
        // Removal reuses ActivateRocket by unchecking the box first, which sends it down the
        // removal path. The box stays unchecked afterwards.
        var remove = ActionButton("REMOVE ME6 BLOCK",false); remove.Margin=new Thickness(0,10,0,0); remove.Click+=async(_,_)=>{me6Check.IsChecked=false;await ActivateRocket();}; left.Children.Add(remove);
        Grid.SetRow(left,1);root.Children.Add(left);SetPage(root,"rocket-league-wallpaper.png");
    }
    private async Task ActivateRocket()
    {
        // Returns at once when exit cleanup has begun or another firewall operation holds the
        // gate, with no status message.
        if(closing||!firewallGate.Wait(0))return;
        SetButtonsBusy(true);
        try
        {
            // Parsed on the UI thread, before any worker task, because the text box belongs to
            // that thread.
            var addresses=ParseAddresses(addressBox.Text);
            // Unchecked means remove: RemoveAll runs with the RL prefix. The armed flags clear
            // only when it returns true, so a failure leaves the monitor's state as it was.
            if(me6Check.IsChecked!=true){var removed=await Task.Run(()=>FirewallRules.RemoveAll("Nightfall-Temp-RL-"));if(removed){rocketBlockArmed=false;rocketWasRunning=false;}Status(removed?"ME6 block is off":"ME6 cleanup failed: "+FirewallRules.LastError);return;}
            // When the box is checked but nothing valid was typed, no firewall call is made.
            if(addresses.Count==0){Status("Paste at least one valid ME6 server IP first");return;}
            try
            {
                // RemoveAll runs before Apply. When it returns false, Apply is skipped and the
                // task returns false. Exceptions from Apply reach the catch below.
                var applied=await Task.Run(()=>{if(!FirewallRules.RemoveAll("Nightfall-Temp-RL-"))return false;FirewallRules.Apply("Nightfall-Temp-RL-ME6",addresses);return true;});
                if(!applied){Status("ME6 cleanup failed: "+FirewallRules.LastError);return;}
                // rocketWasRunning starts true only if the game is already open. Arming before
                // launch leaves it to the monitor to see the process first.
                rocketBlockArmed=true;rocketWasRunning=IsGameRunning("RocketLeague");Status($"ME6 blocked · {addresses.Count} address(es)");
            }
            catch(Exception e){Status("Could not add firewall rule: "+e.Message);}
        }
        finally{SetButtonsBusy(false);UpdateBlockButtons();firewallGate.Release();}
    }
    private async Task CheckGameExit()
    {
        // Skips the tick when a check is already in progress, exit cleanup has begun, or the gate
        // is held. Each game is then handled independently within one tick.
        if(checkingGameExit||closing||!firewallGate.Wait(0))return;
        checkingGameExit=true;
        try
        {
            if(rocketBlockArmed)
            {
                // A game counts as having run once it is seen after arming. Example: arm with
                // Rocket League closed, launch it, and the next tick sets rocketWasRunning. Quit
                // it, and the following tick finds no process with the flag true and calls
                // RemoveAll. If the game is never launched, the rules stay until removed by hand
                // or on exit.
                if(IsGameRunning("RocketLeague"))rocketWasRunning=true;
                else if(rocketWasRunning)
                {
                    var removed=await Task.Run(()=>FirewallRules.RemoveAll("Nightfall-Temp-RL-"));
                    // On failure both flags stay set, so every later tick retries the removal.
                    if(removed){rocketBlockArmed=false;rocketWasRunning=false;}
                    Status(removed?"Rocket League closed · ME6 block removed":"ME6 cleanup failed: "+FirewallRules.LastError);
                }
            }
            if(overwatchBlockArmed)
            {
                // Follows the same rule as Rocket League, using the Overwatch process name and the
                // OW prefix.
                if(IsGameRunning("Overwatch"))overwatchWasRunning=true;
                else if(overwatchWasRunning)
                {
                    var removed=await Task.Run(()=>FirewallRules.RemoveAll("Nightfall-Temp-OW-"));
                    if(removed){overwatchBlockArmed=false;overwatchWasRunning=false;}
                    Status(removed?"Overwatch closed · region blocks removed":"Overwatch cleanup failed: "+FirewallRules.LastError);
                }
            }
        }
        finally{checkingGameExit=false;UpdateBlockButtons();firewallGate.Release();}
    }
    /// <summary>
    /// Looks names up without an extension and returns true at the first name that has any process.
    /// The Process objects it gets back are disposed. An exception for a name is swallowed and
    /// counts as not running.
    /// </summary>
    private static bool IsGameRunning(params string[] processNames)
    {
        foreach(var name in processNames)
        {
            try{var processes=Process.GetProcessesByName(name);if(processes.Length>0){foreach(var p in processes)p.Dispose();return true;}}
            catch{}
        }
        return false;
    }
    private Grid NewGameShell(string title,string eyebrow,string image)
    {
        // actionButtons tracks only the buttons of the page now on screen, since ActionButton() adds
        // to this list. It is cleared before the new page creates its buttons.
        actionButtons.Clear();
        var root=new Grid{Margin=new Thickness(0)}; root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto}); root.RowDefinitions.Add(new RowDefinition()); root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        // The back button rebuilds the home page. It has no accent, so a click brings no paint or
        // burst.
        var head=new DockPanel{Margin=new Thickness(48,28,48,0)}; var back=ActionButton("←  ALL GAMES",false);back.Click+=(_,_)=>Home();DockPanel.SetDock(back,Dock.Left);head.Children.Add(back); var page=LabelText(title,12,White,true);page.HorizontalAlignment=HorizontalAlignment.Right;DockPanel.SetDock(page,Dock.Right);head.Children.Add(page);Grid.SetRow(head,0);root.Children.Add(head);
        // Replaces the status field with this page's footer label, so later Status calls write to
        // this page.
        var foot=new Grid{Margin=new Thickness(48,0,48,23)};foot.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});foot.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});foot.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});status=LabelText("READY",10,Muted,true);Grid.SetColumn(status,0);foot.Children.Add(status);var notice=LabelText("TEMPORARY FILTER · CLEARS WHEN GAME CLOSES",10,Muted);notice.HorizontalAlignment=HorizontalAlignment.Center;Grid.SetColumn(notice,1);foot.Children.Add(notice);Grid.SetRow(foot,2);root.Children.Add(foot);
        return root;
    }
    /// <summary>
    /// Declared async void because a card click calls it. It clears the region maps, builds the
    /// page with both apply buttons disabled, then loads the regions over HTTP.
    /// </summary>
    private async void OverwatchPage()
    {
        owChecks.Clear();owAddresses.Clear();owNames.Clear();
        var page=NewGameShell("OVERWATCH 2","ALL REGIONS","overwatch-wallpaper.png");
        var layout=new Grid{Margin=new Thickness(72,22,72,38)};layout.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(.8,GridUnitType.Star)});layout.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1.2,GridUnitType.Star)});
        var left=new StackPanel{VerticalAlignment=VerticalAlignment.Center,MaxWidth=620};
        left.Children.Add(LabelText("OVERWATCH 2",10,System.Windows.Media.Color.FromRgb(240,145,67),true));left.Children.Add(LabelText("Pick the regions\nyou want to avoid.",35,White,true,TextAlignment.Left,new Thickness(0,8,0,10)));
        left.Children.Add(LabelText("Checked regions are blocked. Uncheck a region to allow it. All regions start selected.",14,Muted,false,TextAlignment.Left,new Thickness(0,0,0,21)));
        var action=ActionButton("APPLY SELECTED BLOCKS",true,System.Windows.Media.Color.FromRgb(240,145,67));owApplyButton=action;action.IsEnabled=false;action.Click+=async(_,_)=>await ActivateOverwatch();left.Children.Add(action);
        var mena=ActionButton("BLOCK MENA SERVERS",false,System.Windows.Media.Color.FromRgb(240,145,67));owMenaButton=mena;mena.Margin=new Thickness(0,10,0,0);mena.IsEnabled=false;mena.Click+=async(_,_)=>await ActivateMenaPreset(mena);left.Children.Add(mena);
        // The gate is checked before any box is unchecked, so a click during another operation
        // leaves the boxes alone. With every box unchecked, ActivateOverwatch removes the OW rules
        // and applies none.
        var clear=ActionButton("REMOVE OVERWATCH BLOCKS",false);clear.Margin=new Thickness(0,10,0,0);clear.Click+=async(_,_)=>{if(closing||firewallGate.CurrentCount==0)return;foreach(var c in owChecks.Values)c.IsChecked=false;await ActivateOverwatch();};left.Children.Add(clear);
        var right=new StackPanel{Margin=new Thickness(24,15,0,0)};right.Children.Add(LabelText("REGIONS",11,Muted,true));
        // owList now points at this page's panel. The load below compares it with its own list to
        // tell whether a later visit has replaced the page.
        var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxHeight=500,Margin=new Thickness(0,10,0,0)};var list=owList=new WrapPanel();scroll.Content=list;right.Children.Add(scroll);
        Grid.SetColumn(right,1);layout.Children.Add(right);layout.Children.Add(left);Grid.SetRow(layout,1);page.Children.Add(layout);
        SetPage(page,"overwatch-wallpaper.png");Status("Loading server regions…");
        // A later visit replaces owList, so a load that finishes after it leaves that page's
        // regions alone.
        try{var response=await http.GetStringAsync(ApiUrl);if(owList!=list)return;using var doc=JsonDocument.Parse(response);var regions=doc.RootElement.GetProperty("servers").GetProperty("overwatch");
            // Each region gives a title, an optional bit used as the key, and optional block text
            // holding its addresses, which is empty when absent. A numeric bit keeps its JSON
            // text, so 7 becomes "7". Every region starts checked, so applying right after loading
            // blocks all of them.
            foreach(var region in regions.EnumerateArray()){var title=region.GetProperty("title").GetString()??"Unknown";var bit=region.TryGetProperty("bit",out var b)?b.ToString():title;var block=region.TryGetProperty("block",out var bl)?bl.GetString()??"":"";owAddresses[bit]=block;owNames[bit]=title;var check=new CheckBox{Content=title,IsChecked=true,Foreground=new SolidColorBrush(White),FontSize=14,Margin=new Thickness(0),VerticalContentAlignment=VerticalAlignment.Center};var item=new Border{Width=245,Height=64,Margin=new Thickness(0,0,8,8),Padding=new Thickness(16,12,14,12),CornerRadius=new CornerRadius(12),Background=new SolidColorBrush(System.Windows.Media.Color.FromArgb(215,13,13,16)),BorderBrush=new SolidColorBrush(System.Windows.Media.Color.FromRgb(52,52,59)),BorderThickness=new Thickness(1),Child=check};owChecks[bit]=check;owList.Children.Add(item);}
            // Both buttons stay disabled when no region loaded.
            mena.IsEnabled=owChecks.Count>0;action.IsEnabled=owChecks.Count>0;Status($"Loaded {owChecks.Count} server regions");
        }catch(Exception ex){if(owList!=list)return;Status("Couldn’t load Dropship regions: "+ex.Message);owList.Children.Add(LabelText("Check your connection and reopen this page.",12,Muted));}
    }

    private async Task<bool> ActivateOverwatch()
    {
        // Returns false at once when no regions loaded, exit cleanup has begun or the gate is
        // held. Otherwise it returns true only when RemoveAll succeeded and ApplyMany did not
        // throw. ActivateMenaPreset uses this result.
        if(owChecks.Count==0||closing||!firewallGate.Wait(0))return false;
        SetButtonsBusy(true);
        try
        {
            // The checked set is read on the UI thread before the worker task, because CheckBox
            // state belongs to that thread.
            var selected=owChecks.Where(p=>p.Value.IsChecked==true).ToList();
            try
            {
                var applied=await Task.Run(()=>{if(!FirewallRules.RemoveAll("Nightfall-Temp-OW-"))return false;FirewallRules.ApplyMany(selected.Select(item=>("Nightfall-Temp-OW-"+Safe(item.Key),ParseAddresses(owAddresses[item.Key]))).Where(item=>item.Item2.Count>0).ToList());return true;});
                if(!applied){Status("Overwatch cleanup failed: "+FirewallRules.LastError);return false;}
                // The block is armed only when something was selected, so clearing every box also
                // stops the monitor from watching Overwatch.
                overwatchBlockArmed=selected.Count>0;overwatchWasRunning=overwatchBlockArmed&&IsGameRunning("Overwatch");Status(selected.Count==0?"All Overwatch regions are available":$"Blocking {selected.Count} Overwatch region(s)");
                return true;
            }catch(Exception ex){Status("Could not update firewall rules: "+ex.Message);return false;}
        }
        finally{SetButtonsBusy(false);UpdateBlockButtons();firewallGate.Release();}
    }

    private async Task ActivateMenaPreset(Button button)
    {
        // Checks every region except Netherlands and Finland 2, matched after trimming and
        // ignoring case, then applies that selection. Both names must appear among the loaded
        // titles, or nothing changes. Example: with Netherlands, Finland 2 and Middle East loaded,
        // only Middle East stays checked. A held gate ends the call before any box is touched.
        if(closing||firewallGate.CurrentCount==0)return;var allow=new HashSet<string>(new[]{"netherlands","finland 2"},StringComparer.OrdinalIgnoreCase);
        var available=owNames.Values.Where(name=>allow.Contains(name.Trim())).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if(!allow.SetEquals(available)){Status("Could not find both Netherlands and Finland 2 in the server list");return;}
        // ActivateOverwatch captures this disabled state and restores it, so the finally block
        // below is what re-enables the button.
        button.IsEnabled=false;
        try
        {
            // A region is unchecked exactly when its trimmed title is in the allow set.
            foreach(var item in owChecks)item.Value.IsChecked=!allow.Contains(owNames[item.Key].Trim());
            var applied=await ActivateOverwatch();
            // Replaces ActivateOverwatch's count message only on success; on failure its error
            // text stays.
            if(applied)Status("MENA preset active · Netherlands + Finland 2 allowed");
        }
        finally{button.IsEnabled=true;UpdateBlockButtons();}
    }
    private static List<string> ParseAddresses(string raw){var seen=new List<string>();foreach(var part in raw.Split(new[]{'\r','\n',',',';',' ','\t'},StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)){if(IPAddress.TryParse(part,out _)){seen.Add(part);continue;}try{_=IPNetwork.Parse(part);seen.Add(part);}catch(FormatException){}}return seen.Distinct().ToList();}
    /// <summary>
    /// Keeps letters, digits and hyphens and turns every other character into an underscore, so
    /// "Finland 2" becomes "Finland_2".
    /// </summary>
    private static string Safe(string value) => new string(value.Select(c=>char.IsLetterOrDigit(c)||c=='-'?c:'_').ToArray());
    /// <summary>
    /// Joins a multi-line message onto one line and cuts anything over 220 characters to 220 plus
    /// an ellipsis, so long exception messages fit the footer.
    /// </summary>
    private void Status(string text) {var cleaned=string.Join(" ",text.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries));status.Text = cleaned.Length<=220?cleaned:cleaned.Substring(0,220)+"…";}
    /// <summary>
    /// Sizes below 12 are raised to 12, so the 10 and 11 that callers pass render at 12. This
    /// overload also wraps text and takes alignment and margin.
    /// </summary>
    private static TextBlock LabelText(string text,double size,System.Windows.Media.Color color,bool bold=false,TextAlignment align=TextAlignment.Left,Thickness? margin=null)=>new TextBlock{Text=text,FontSize=Math.Max(size,12),Foreground=new SolidColorBrush(color),FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,TextAlignment=align,Margin=margin??new Thickness(0),TextWrapping=TextWrapping.Wrap};
    /// <summary>
    /// Brush overload used for accent-coloured text. It has the same minimum size but no wrapping,
    /// alignment or margin.
    /// </summary>
    private static TextBlock LabelText(string text,double size,System.Windows.Media.Brush brush,bool bold=false)=>new TextBlock{Text=text,FontSize=Math.Max(size,12),Foreground=brush,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal};
    private void SetButtonsBusy(bool busy)
    {
        // Called in pairs around each firewall operation. True snapshots and disables the current
        // page's action buttons at 60% opacity. False restores each snapshot state and full
        // opacity. Only buttons captured by the true call are restored, even if the page changed
        // in between.
        if(busy)
        {
            enabledBeforeBusy.Clear();
            foreach(var button in actionButtons){enabledBeforeBusy[button]=button.IsEnabled;button.IsEnabled=false;button.Opacity=.6;}
        }
        else
        {
            foreach(var entry in enabledBeforeBusy){entry.Key.IsEnabled=entry.Value;entry.Key.Opacity=1;}
            enabledBeforeBusy.Clear();
        }
    }
    private void UpdateBlockButtons()
    {
        // Each apply button is painted active while its game's block is armed.
        Paint(rocketApplyButton,rocketBlockArmed,Purple);
        var accent=System.Windows.Media.Color.FromRgb(240,145,67);
        Paint(owApplyButton,overwatchBlockArmed,accent);
        var allowed=new HashSet<string>(new[]{"netherlands","finland 2"},StringComparer.OrdinalIgnoreCase);
        // The MENA button is active when Overwatch is armed and every box matches the preset:
        // unchecked for Netherlands and Finland 2, checked for all others. Changing any box by
        // hand turns it off at the next update.
        var menaActive=overwatchBlockArmed&&owChecks.Count>0&&owChecks.All(entry=>entry.Value.IsChecked==!allowed.Contains(owNames[entry.Key].Trim()));
        Paint(owMenaButton,menaActive,accent);
    }
    private static void Paint(Button? button,bool active,System.Windows.Media.Color color)
    {
        // Active uses the accent background with dark text; inactive uses the panel background
        // with white text. A null button, whose page has not been built, is ignored.
        if(button==null)return;button.Background=new SolidColorBrush(active?color:Panel);button.Foreground=new SolidColorBrush(active?Ink:White);
    }
    
    private void Burst(Button button,System.Windows.Media.Color color)
    {
        // The centre is translated into snow coordinates because the canvas spans the whole
        // window, title bar included.
        var source=button.TranslatePoint(new Point(button.ActualWidth/2,button.ActualHeight/2),snow);
        for(int i=0;i<14;i++)
        {
            // Spaces 14 squares 2π/14 apart, about 25.7 degrees, each flying 35 to 80 pixels out.
            // The sine offset gets an extra 15 pixels upward.
            double angle=i*Math.PI*2/14;double distance=35+random.NextDouble()*45;
            // Every third square, at indexes 0, 3, 6, 9 and 12, takes the accent colour; the rest
            // are white.
            var p=new Rectangle{Width=3+random.NextDouble()*3,Height=3+random.NextDouble()*3,Fill=new SolidColorBrush(i%3==0?color:White),IsHitTestVisible=false,RenderTransform=new RotateTransform(45)};
            Canvas.SetLeft(p,source.X);Canvas.SetTop(p,source.Y);snow.Children.Add(p);
            var duration=TimeSpan.FromMilliseconds(500);
            p.BeginAnimation(Canvas.LeftProperty,new DoubleAnimation(source.X,source.X+Math.Cos(angle)*distance,duration){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
            p.BeginAnimation(Canvas.TopProperty,new DoubleAnimation(source.Y,source.Y+Math.Sin(angle)*distance-15,duration){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
            // Each square fades over the same 500 ms as its flight and is removed from the canvas
            // when the fade ends, so bursts leave nothing behind.
            var fade=new DoubleAnimation(1,0,duration);fade.Completed+=(_,_)=>snow.Children.Remove(p);p.BeginAnimation(OpacityProperty,fade);
        }
    }
    private Button ActionButton(string text,bool primary,System.Windows.Media.Color? accent=null)
    {
        // An explicit accent wins. Otherwise primary buttons get a purple border and secondary
        // ones grey.
        var color=accent ?? (primary?Purple:System.Windows.Media.Color.FromRgb(58,58,65));
        var button=new Button{Content=text,Height=primary?50:42,Padding=new Thickness(20,0,20,0),FontSize=12,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(White),Background=new SolidColorBrush(Panel),BorderBrush=new SolidColorBrush(color),BorderThickness=new Thickness(1),HorizontalAlignment=HorizontalAlignment.Left,RenderTransformOrigin=new Point(.5,.5),RenderTransform=new ScaleTransform(1,1)};
        // The template is built in code as a rounded Border bound to the button's background,
        // border brush and border thickness, with centred content inset by Padding. Binding to the
        // templated parent lets Paint recolour a button just by setting Background.
        var template=new FrameworkElementFactory(typeof(Border));
        template.SetValue(Border.CornerRadiusProperty,new CornerRadius(7));
        template.SetBinding(Border.BackgroundProperty,new Binding("Background"){RelativeSource=RelativeSource.TemplatedParent});
        template.SetBinding(Border.BorderBrushProperty,new Binding("BorderBrush"){RelativeSource=RelativeSource.TemplatedParent});
        template.SetBinding(Border.BorderThicknessProperty,new Binding("BorderThickness"){RelativeSource=RelativeSource.TemplatedParent});
        var presenter=new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);
        presenter.SetBinding(FrameworkElement.MarginProperty,new Binding("Padding"){RelativeSource=RelativeSource.TemplatedParent});
        template.AppendChild(presenter);
        button.Template=new ControlTemplate(typeof(Button)){VisualTree=template};
        // Only accent buttons react on click. They paint themselves active at once, burst, and
        // pulse to 96% scale and back over 160 ms. UpdateBlockButtons later repaints the tracked
        // buttons to match the real armed state.
        if(accent!=null)button.Click+=(_,_)=>{Paint(button,true,color);Burst(button,color);var scale=(ScaleTransform)button.RenderTransform;var animation=new DoubleAnimation(1,.96,TimeSpan.FromMilliseconds(80)){AutoReverse=true};scale.BeginAnimation(ScaleTransform.ScaleXProperty,animation);scale.BeginAnimation(ScaleTransform.ScaleYProperty,animation);};
        // Every button made here is recorded for SetButtonsBusy until NewGameShell clears the
        // list.
        actionButtons.Add(button);
        return button;
    }
}
