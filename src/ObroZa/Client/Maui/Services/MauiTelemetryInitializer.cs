/*
 * Stamps each Application Insights telemetry item with session and device details. The session id
 * is a GUID made once per initializer instance, so items passing through one instance share it.
 * The first-launch flag, platform, manufacturer, model and app version are read from MAUI's
 * version tracking, device info and app info on every call.
 */
namespace ObroZa.Client.Maui.Services;

using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;


public class MauiTelemetryInitializer : ITelemetryInitializer
{
	private readonly string _sessionId = Guid.NewGuid().ToString();

	private string SessionId => this._sessionId;

	public void Initialize(ITelemetry telemetry)
	{
		telemetry.Context.Session.Id = this.SessionId;
		// True throughout the app's first launch since install, so every item of that session is
		// flagged.
		telemetry.Context.Session.IsFirst = Microsoft.Maui.ApplicationModel.VersionTracking.IsFirstLaunchEver;
		telemetry.Context.Device.OperatingSystem = Microsoft.Maui.Devices.DeviceInfo.Current.Platform.ToString();
		telemetry.Context.Device.OemName = Microsoft.Maui.Devices.DeviceInfo.Current.Manufacturer;
		telemetry.Context.Device.Model = Microsoft.Maui.Devices.DeviceInfo.Current.Model;
		telemetry.Context.Component.Version = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;
	}
}
