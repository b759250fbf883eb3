/*
 * Supplies the MAUI client's exception handler by deriving from ExceptionHandlerBase and passing
 * each exception with its parameters unchanged to the base handling.
 */
using Microsoft.Extensions.Localization;
using ObroZa.Client.Core.Services;
using ObroZa.Shared.Resources;

namespace ObroZa.Client.Maui.Services
{
    public partial class MauiExceptionHandler : ExceptionHandlerBase
    {
        protected override void Handle(Exception exception, Dictionary<string, object?> parameters)
        {
            // Leaving out this call would skip ExceptionHandlerBase's handling for exceptions
            // routed here.
            base.Handle(exception, parameters);
        }
    }
}
