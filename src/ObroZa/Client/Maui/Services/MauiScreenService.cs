/*
 * Supplies IScreenService for MAUI; its mirroring check takes no action.
 */
namespace ObroZa.Client.Maui.Services;

using ObroZa.Client.Core.Services.Contracts;

public class MauiScreenService : IScreenService
{
	public void CheckScreenMirroring()
	{
	}
}
