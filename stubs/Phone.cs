// Stand-in for the iPhone and MAUI's iOS platform layer: it starts the app through its
// delegate, gives every element a plain handler so MAUI's own layout managers lay the page out
// on a phone-sized screen, shows alerts and action sheets, and takes touches as commands.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Layouts;

namespace StandIn;

public sealed partial class Phone
{
    public static readonly Size ScreenSize = new(390, 844);

    // How long the phone runs after a touch before it shows the screen: long enough for a line
    // to flash and its honks to play.
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(0.8);

    private readonly MainLoop _loop;
    private readonly MauiContext _context;
    private readonly Page _page;
    private readonly List<Alert> _alerts = new();

    public bool Ended { get; private set; }

    /// <summary>The page on the screen.</summary>
    public Page Page => _page;

    public static string DefaultDataDirectory(Type appDelegate) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        appDelegate.Assembly.GetName().Name!);

    /// <summary>Starts the app on the calling thread, which becomes the phone's main thread.</summary>
    public static Phone Launch(Type appDelegate, string dataDirectory) => new(appDelegate, dataDirectory);

    private Phone(Type appDelegate, string dataDirectory)
    {
        _loop = MainLoop.StartOnCurrentThread();
        Speaker.Played.Clear();
        Essentials.Install(dataDirectory, appDelegate.Assembly, ScreenSize);

        var mauiApp = ((MauiUIApplicationDelegate)Activator.CreateInstance(appDelegate)!).FinishedLaunching();
        _context = new MauiContext(new Services(mauiApp.Services, this));
        var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        Attach(app, new AppHandler(this));
        var window = (Window)((IApplication)app).CreateWindow(null);
        Attach(window, new WindowHandler());
        Attach(window.Page!, new ViewHandler());
        // As a shell renderer does, the shell's current content makes its page.
        _page = window.Page is Shell shell
            ? ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent()
            : window.Page!;
        Layout();
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        _loop.AfterWork = Layout;
        Layout();
        Pump(Settle);
    }

    private Shell? Shell => Application.Current?.Windows[0].Page as Shell;

    private void Attach(Element element, IElementHandler handler)
    {
        handler.SetMauiContext(_context);
        ((IElement)element).Handler = handler;
    }

    private void Pump(TimeSpan duration) => _loop.Pump(duration, () => Ended);

    /// <summary>Gives new views their handler and lays the page out on the screen, twice, as a
    /// size change in the first pass may ask for another.</summary>
    private void Layout()
    {
        for (int pass = 0; pass < 2 && !Ended; pass++)
        {
            AttachHandlers(_page);
            ((IView)_page).Measure(ScreenSize.Width, ScreenSize.Height);
            ((IView)_page).Arrange(new Rect(Point.Zero, ScreenSize));
        }
    }

    private void AttachHandlers(Element element)
    {
        if (element is IView { Handler: null })
            Attach(element, new ViewHandler());
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            AttachHandlers(child);
    }

    // ---- touches ----

    /// <summary>Drags tray piece N (1 to 3) with a finger so that its top-left cell is over board
    /// cell row, col (cells past the board's edge lie off it), then lifts the finger. Returns the
    /// screen shown while the finger was over the board, or null when the piece takes no touch.</summary>
    public Screen? Drag(int piece, int row, int col)
    {
        var view = Touchable<PanGestureRecognizer>(piece);
        if (view is null)
            return null;
        var pan = (IPanGestureController)view.GestureRecognizers.OfType<PanGestureRecognizer>().First();
        var (x, y) = BoardCell(row, col) - Position(view);
        pan.SendPanStarted(view, 1);
        pan.SendPan(view, x / 2, y / 2, 1);
        Pump(Settle);
        pan.SendPan(view, x, y, 1);
        Pump(Settle);
        var over = Screen();
        pan.SendPanCompleted(view, 1);
        Pump(Settle);
        return over;
    }

    /// <summary>Drags and drops tray piece N onto board cell row, col the way a platform does: the
    /// drag starts on the piece, goes over the board at that cell's point, and drops there if the
    /// board accepts it. Returns the screen shown while the piece was over the board, or null as Drag does.</summary>
    public Screen? Drop(int piece, int row, int col)
    {
        var view = Touchable<DragGestureRecognizer>(piece);
        if (view is null)
            return null;
        var drag = view.GestureRecognizers.OfType<DragGestureRecognizer>().First();
        var starting = (DragStartingEventArgs)Internal(drag, "SendDragStarting", view, null, null)!;
        if (starting.Cancel)
            return Screen();
        var board = Board();
        var target = board.GestureRecognizers.OfType<DropGestureRecognizer>().First();
        var point = BoardCell(row + 0.5, col + 0.5);
        // A platform only tells the board of a drag that is over it.
        var local = RelativeTo(point, board);
        if (local.X < 0 || local.Y < 0 || local.X >= board.Width || local.Y >= board.Height)
            return Screen();
        var over = new DragAt(starting.Data, this, point);
        target.SendDragOver(over);
        Pump(Settle);
        var screen = Screen();
        if (over.AcceptedOperation == DataPackageOperation.None)
            Internal(target, "SendDragLeave", over);
        else
            Internal(target, "SendDrop", new DropAt(starting.Data.View, this, point));
        Pump(Settle);
        return screen;
    }

    /// <summary>Taps the page's button with this text.</summary>
    public bool Tap(string text)
    {
        if (_alerts.Count > 0)
            return false;
        var button = Descendants(_page).OfType<Button>().FirstOrDefault(b => b.Text == text && IsTouchable(b));
        ((IButton?)button)?.Clicked();
        Pump(Settle);
        return button is not null;
    }

    /// <summary>Opens the flyout, and with a text taps its item of that title.</summary>
    public bool Menu(string? text = null)
    {
        var shell = Shell;
        if (shell is null || _alerts.Count > 0)
            return false;
        shell.FlyoutIsPresented = true;
        var item = shell.Items.OfType<IMenuItemController>().FirstOrDefault(i => ((BaseShellItem)i).Title == text);
        item?.Activate();
        Pump(Settle);
        return text is null || item is not null;
    }

    /// <summary>Taps a button of the open alert or action sheet.</summary>
    public bool Answer(string text)
    {
        var alert = _alerts.FirstOrDefault();
        if (alert is null || !alert.Buttons.Contains(text))
            return false;
        _alerts.Remove(alert);
        alert.Answer(text);
        Pump(Settle);
        return true;
    }

    public void Wait(double seconds) => Pump(TimeSpan.FromSeconds(seconds));

    private View? Touchable<TGesture>(int number) where TGesture : IGestureRecognizer
    {
        var views = Descendants(_page).OfType<View>()
            .Where(v => v.IsVisible && v.GestureRecognizers.OfType<TGesture>().Any()).ToList();
        return number >= 1 && number <= views.Count && IsTouchable(views[number - 1]) ? views[number - 1] : null;
    }

    // A touch reaches a view only when no alert is open, it and its parents are shown, and it is
    // not input transparent, nor inside a layout that passes that on to its children.
    private bool IsTouchable(VisualElement view)
    {
        if (_alerts.Count > 0 || !view.IsEnabled || view.InputTransparent)
            return false;
        for (Element? e = view; e is not null; e = e.Parent)
            if (e is VisualElement { IsVisible: false } || (e != view && e is Layout { InputTransparent: true, CascadeInputTransparent: true }))
                return false;
        return true;
    }

    private static IEnumerable<Element> Descendants(Element root) =>
        ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>().SelectMany(c => Descendants(c).Prepend(c));

    private View Board() => Descendants(_page).OfType<View>().First(v => v.GestureRecognizers.OfType<DropGestureRecognizer>().Any());

    // The page point of a board cell's top-left corner (a half step further: its centre); cells
    // past the edge continue its steps.
    private Point BoardCell(double row, double col)
    {
        var cells = ((Grid)Board()).Children.OfType<BoxView>().ToList();
        BoxView Cell(int r, int c) => cells.First(b => Grid.GetRow(b) == r && Grid.GetColumn(b) == c);
        var origin = Position(Cell(0, 0));
        var step = Position(Cell(1, 1)) - origin;
        return new Point(origin.X + col * step.Width, origin.Y + row * step.Height);
    }

    private Point Position(VisualElement view)
    {
        double x = 0, y = 0;
        for (Element? e = view; e is VisualElement v && e != _page; e = e.Parent)
        {
            x += v.X;
            y += v.Y;
        }
        return new Point(x, y);
    }

    private static object? Internal(object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);

    private sealed class DragAt(DataPackage data, Phone phone, Point pagePoint) : DragEventArgs(data)
    {
        public override Point? GetPosition(Element? relativeTo) => phone.RelativeTo(pagePoint, relativeTo);
    }

    private sealed class DropAt(DataPackageView data, Phone phone, Point pagePoint) : DropEventArgs(data)
    {
        public override Point? GetPosition(Element? relativeTo) => phone.RelativeTo(pagePoint, relativeTo);
    }

    private Point RelativeTo(Point pagePoint, Element? relativeTo) =>
        relativeTo is VisualElement v ? pagePoint - (Size)Position(v) : pagePoint;

    // ---- alerts and action sheets ----

    private sealed record Alert(string? Title, string? Message, string[] Buttons, Action<string> Answer);

    private Task<bool> ShowAlert(Page page, AlertArguments args)
    {
        var answered = new TaskCompletionSource<bool>();
        _alerts.Add(new Alert(args.Title, args.Message, new[] { args.Accept, args.Cancel }.OfType<string>().ToArray(),
            button => answered.SetResult(button == args.Accept)));
        return answered.Task;
    }

    private Task<string> ShowActionSheet(Page page, ActionSheetArguments args)
    {
        var answered = new TaskCompletionSource<string>();
        _alerts.Add(new Alert(args.Title, null, args.Buttons.Append(args.Destruction).Append(args.Cancel).OfType<string>().ToArray(),
            answered.SetResult));
        return answered.Task;
    }

    // ---- the platform's parts ----

    /// <summary>The app's services, with the main loop's dispatcher and animation ticker, and
    /// the phone's alerts and action sheets under the keys that MAUI's alert manager asks for.</summary>
    private sealed class Services(IServiceProvider app, Phone phone) : IKeyedServiceProvider
    {
        private readonly IAnimationManager _animations = new AnimationManager(new MainLoop.Ticker(phone._loop));

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IAnimationManager) ? _animations
            : serviceType == typeof(IDispatcher) ? phone._loop
            : app.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)phone.ShowAlert,
            "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)phone.ShowActionSheet,
            _ => (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey)
        };

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for {serviceType} keyed {serviceKey}.");
    }

    private sealed class AppHandler(Phone phone) : ElementHandler<IApplication, object>(ElementMapper, Commands)
    {
        private readonly Phone _phone = phone;

        // Application.Quit asks its handler to terminate: the phone's run ends.
        private static readonly CommandMapper<IApplication, AppHandler> Commands = new(ElementCommandMapper)
        {
            ["Terminate"] = (handler, _, _) => handler._phone.Ended = true
        };

        protected override object CreatePlatformElement() => new();
    }

    private sealed class WindowHandler() : ElementHandler<IWindow, object>(ElementMapper)
    {
        protected override object CreatePlatformElement() => new();
    }

    /// <summary>One handler for every view: layouts, pages and borders measure and arrange with
    /// MAUI's own layout code; other views take their requested size, text by its length.</summary>
    private sealed class ViewHandler() : ViewHandler<IView, object>(ViewMapper, ViewCommandMapper)
    {
        protected override object CreatePlatformView() => new();

        public override Size GetDesiredSize(double widthConstraint, double heightConstraint)
        {
            var view = VirtualView;
            var measured = view switch
            {
                ICrossPlatformLayout layout => layout.CrossPlatformMeasure(widthConstraint, heightConstraint),
                IText { Text.Length: > 0 } text => TextSize(text),
                _ => Size.Zero
            };
            return new Size(
                LayoutManager.ResolveConstraints(widthConstraint, view.Width, measured.Width, view.MinimumWidth, view.MaximumWidth),
                LayoutManager.ResolveConstraints(heightConstraint, view.Height, measured.Height, view.MinimumHeight, view.MaximumHeight));
        }

        private static Size TextSize(IText text)
        {
            var size = text.Font.Size > 0 ? text.Font.Size : 14;
            var padding = text is IPadding p ? p.Padding : Thickness.Zero;
            return new Size(text.Text.Length * size * 0.6 + padding.HorizontalThickness, size * 1.3 + padding.VerticalThickness);
        }

        public override void PlatformArrange(Rect frame)
        {
            if (VirtualView is ICrossPlatformLayout layout)
                layout.CrossPlatformArrange(new Rect(Point.Zero, frame.Size));
        }
    }
}
