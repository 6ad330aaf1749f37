/*
 * Fills a string dictionary of event attributes in place, mostly with device and OS details fixed
 * at construction, then adjusts fields based on the event's name and type. Decorate writes the
 * general inventory values first. It then adds hardware details and the enrolled email according
 * to event_type, and removes or defaults some fields according to event_name. Last, it derives app
 * names, but only for events of type "apps". The hub client is read on every call, so the email
 * follows its current settings, while the decoration attributes stay as captured for the
 * decorator's lifetime.
 */
using Fenrerix.Common.HubClient;
using Fenrerix.Common.Utils;
using System.IO;
using System.Linq;

namespace Fenrerix.Common.Targets;

public class EventDecorator : IEventDecorator
{
    private const string PlatformAttribute = "platform";
    private const string DeviceMakeAttribute = "device_make";
    private const string DeviceModelAttribute = "device_model";
    private const string DeviceNameAttribute = "device_name";
    private const string DeviceSerialNumberAttribute = "device_serial_number";
    private const string OsNameVersionAttribute = "os_name_version";
    private const string OsVersionAttribute = "os_version";
    private const string OsMajorAttribute = "os_major";
    private const string OsMinorAttribute = "os_minor";
    private const string EventNameAttribute = "event_name";
    private const string EventTypeAttribute = "event_type";
    private const string DurationMillisAttribute = "duration_millis";
    private const string PublisherAttribute = "publisher";
    private const string StackTraceAttribute = "stack_trace";
    private const string UserAttribute = "user";
    private const string AppPathAttribute = "app_path";
    private const string NameAttribute = "name";
    private const string ApplicationAttribute = "application";
    private const string AppExtension = ".app";

    private const string ApplicationForeground = "Application Foreground";
    private const string ApplicationHang = "Application Hang";
    private const string ApplicationUnresponsive = "Application Unresponsive";
    private const string SystemCrash = "System Crash";
    private const string SleepEvent = "Sleep";
    private const string WakeEvent = "Wake";
    private const string NotAvailable = "Not Available";

    private const string AppsEventType = "apps";
    private const string AssetInfoEventType = "asset_info";
    private const string DevicesEventType = "devices";
    private const string DevicePerformanceEventType = "device_performance";
    private const string OsUpdatesEventType = "os_updates";

    private const string EnrolledUserEmailKey = "enrolled_user_email";
    private const string ProcessorKey = "processor";
    private const string SystemTypeKey = "system_type";
    private const string PhysicalMemoryBytesKey = "physical_memory_bytes";

    private readonly EventDecorationAttributes _decorationAttributes;
    private readonly int _maxStackTraceLen = 1000;
    private IHubClient _hubClient;

    public EventDecorator(IEventDecorationAttributesGetter eventDecorationAttributesGetter, IHubClient hubClient)
    {
        // The getter fills the readonly attributes once through an out parameter, and every later
        // Decorate call reuses this same snapshot.
        eventDecorationAttributesGetter.GetDecoration(out _decorationAttributes);
        _hubClient = hubClient;
    }

    public void Decorate(Dictionary<string, string> attributes)
    {
        #region General Inventory Event Attributes
        // Add default general inventory attributes.
        attributes[PlatformAttribute] = _decorationAttributes.Platform;
        attributes[DeviceMakeAttribute] = _decorationAttributes.DeviceMake;
        attributes[DeviceModelAttribute] = _decorationAttributes.DeviceModel;
        attributes[DeviceNameAttribute] = _decorationAttributes.DeviceName;
        attributes[DeviceSerialNumberAttribute] = _decorationAttributes.DeviceSerialNo;
        attributes[OsNameVersionAttribute] = _decorationAttributes.OSNameVersion;
        attributes[OsVersionAttribute] = _decorationAttributes.OSVersion;
        attributes[OsMajorAttribute] = _decorationAttributes.OSMajorVersion;
        attributes[OsMinorAttribute] = _decorationAttributes.OSMinorVersion;

        // Only adds keys that none of the later rules touch, so its place in the sequence does not
        // change the outcome.
        DecorateDeviceDetails(attributes);

        // Remove duration_millis attribute unless it's an Application Foreground, Hang or Unresponsive event.
        if (!attributes.TryGetValue(EventNameAttribute, out var eventName) ||
            eventName != ApplicationForeground && eventName != ApplicationHang && eventName != ApplicationUnresponsive)
        {
            // An event with no event_name also reaches this point, so duration_millis survives
            // only on Foreground, Hang and Unresponsive events.
            if (attributes.ContainsKey(DurationMillisAttribute))
            {
                attributes.Remove(DurationMillisAttribute);
            }
        }

        // Set publisher's default values.
        if (attributes.TryGetValue(PublisherAttribute, out var publisherValue) && string.IsNullOrEmpty(publisherValue))
        {
            // Only a publisher key that exists with a null or empty value is replaced; events
            // without the key do not gain one.
            attributes[PublisherAttribute] = NotAvailable;
        }

        // Trim the stack trace size if "event_name" is "System Crash" and it's too long.
        if (attributes.TryGetValue(EventNameAttribute, out var name) && name == SystemCrash &&
            attributes.TryGetValue(StackTraceAttribute, out var stackTrace) && stackTrace.Length > _maxStackTraceLen)
        {
            // For example, a 1500-character System Crash trace keeps its first 1000 characters,
            // while traces on other event names are left at full length.
            attributes[StackTraceAttribute] = stackTrace.Substring(0, _maxStackTraceLen);
        }

        DecorateUserAttribute(attributes);

        #endregion

        #region App Inventory Event Attributes

        // Apps Inventory Event
        DecorateAppAttribute(attributes);

        #endregion
    }

    private void DecorateUserAttribute(Dictionary<string, string> attributes)
    {
        if (!attributes.ContainsKey(UserAttribute))
        {
            return;
        }

        // Sleep and Wake events lose their user field, because they are tied to the device rather
        // than a user; events with other names keep it.
        if (attributes.TryGetValue(EventNameAttribute, out var value) && value is SleepEvent or WakeEvent)
        {
            attributes.Remove(UserAttribute);
        }
    }

    private void DecorateAppAttribute(Dictionary<string, string> attributes)
    {
        // Only apply this to application events.
        if (!attributes.TryGetValue(EventTypeAttribute, out string? value) || value != AppsEventType)
        {
            // Events whose type is missing or is not "apps" keep their application and name values
            // unchanged.
            return;
        }

        // Set the app name (the first path component with a .app extension).
        if (attributes.TryGetValue(AppPathAttribute, out var path) && !string.IsNullOrEmpty(path))
        {
            // For example, "/Applications/Foo.app/Contents/MacOS/Foo" splits into components, and
            // "Foo.app" is picked as the first one ending in ".app", compared case-insensitively.
            var name = path.Split("/", StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(pathComponent => pathComponent.EndsWith(AppExtension, StringComparison.OrdinalIgnoreCase));

            // If no path component has the ".app" extension, the file name of the path is
            // set as the "name".
            if (string.IsNullOrEmpty(name))
            {
                // For example, "/usr/bin/tool" has no ".app" component, so name becomes "tool";
                // Path.GetFileName uses the platform's separators, while the split above uses only
                // "/".
                name = Path.GetFileName(path);
            }

            attributes[NameAttribute] = name;
        }

        // Convert "application" to name without ".app" extension.
        if (attributes.TryGetValue(ApplicationAttribute, out var application) && !string.IsNullOrEmpty(application)
            && application.Length > AppExtension.Length && application.EndsWith(AppExtension, StringComparison.OrdinalIgnoreCase))
        {
            // The length check leaves a value of exactly ".app" unchanged, while "Foo.app" becomes
            // "Foo"; GetFileNameWithoutExtension would also drop any directory part.
            attributes[ApplicationAttribute] = Path.GetFileNameWithoutExtension(application);
        }
    }

    private void DecorateDeviceDetails(Dictionary<string, string> attributes)
    {
        if (!attributes.TryGetValue(EventTypeAttribute, out var value))
        {
            return;
        }

        if (value == AssetInfoEventType)
        {
            // Asset info events receive only the enrolled email, not the processor, system type or
            // memory fields.
            attributes[EnrolledUserEmailKey] = _hubClient.CurrentHubSettings.Email;
        }
        else if (value == AppsEventType || value == DevicesEventType || value == DevicePerformanceEventType || value == OsUpdatesEventType)
        {
            attributes[ProcessorKey] = _decorationAttributes.Processor;
            attributes[SystemTypeKey] = _decorationAttributes.SystemType;
            // Memory is stored as text, since every attribute value in the dictionary is a string.
            attributes[PhysicalMemoryBytesKey] = Convert.ToString(_decorationAttributes.MemoryBytes);
            attributes[EnrolledUserEmailKey] = _hubClient.CurrentHubSettings.Email;
        }
    }
}
