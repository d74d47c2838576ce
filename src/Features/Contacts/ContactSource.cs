/*
 * Where a contact comes from: the app's own list or the device.
 */
namespace MideVio.Features.Contacts;

public enum ContactSource { App, Device }
