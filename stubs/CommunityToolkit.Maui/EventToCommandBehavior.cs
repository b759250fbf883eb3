// Stand-in for CommunityToolkit.Maui (not served here): a behaviour that runs a command, with the event's arguments, when the named event is raised.
using System.Reflection;
using System.Windows.Input;

namespace CommunityToolkit.Maui.Behaviors;

public class EventToCommandBehavior : Behavior<VisualElement>
{
    public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

    public string EventName { get; set; }

    public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

    private Delegate _handler;
    private EventInfo _event;

    protected override void OnAttachedTo(VisualElement bindable)
    {
        base.OnAttachedTo(bindable);
        BindingContext = bindable.BindingContext;
        bindable.BindingContextChanged += OnBindingContextChanged;
        _event = bindable.GetType().GetEvent(EventName) ?? throw new ArgumentException($"No event {EventName} on {bindable.GetType().Name}");
        _handler = Delegate.CreateDelegate(_event.EventHandlerType!, this, typeof(EventToCommandBehavior).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance)!);
        _event.AddEventHandler(bindable, _handler);
    }

    protected override void OnDetachingFrom(VisualElement bindable)
    {
        _event.RemoveEventHandler(bindable, _handler);
        bindable.BindingContextChanged -= OnBindingContextChanged;
        base.OnDetachingFrom(bindable);
    }

    private void OnBindingContextChanged(object? sender, EventArgs e) => BindingContext = ((BindableObject)sender!).BindingContext;

    private void OnEvent(object? sender, EventArgs eventArgs)
    {
        // The event arguments are always the command parameter in this stub. The toolkit's
        // behaviour also has CommandParameter and EventArgsConverter, which are used instead when
        // set.
        if (Command?.CanExecute(eventArgs) == true) Command.Execute(eventArgs);
    }
}
