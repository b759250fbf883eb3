/*
 * Raises WindowClosed when Windowclosing is called; with no subscribers, nothing happens.
 */
namespace ObroZa.Client.Maui.Services;

using ObroZa.Client.Core.Services;

public class MauiWindowEventsService : IWindowEventsService
{
	public event EventHandler WindowClosed;

	public void Windowclosing()
	{
		this.WindowClosed?.Invoke(this, EventArgs.Empty);
	}
}
