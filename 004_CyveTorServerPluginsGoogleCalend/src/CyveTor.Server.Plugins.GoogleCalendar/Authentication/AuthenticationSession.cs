/*
 * Pairs the configuration used for a consent flow with a test flag.
 */
using CyveTor.Server.Plugins.GoogleCalendar.Settings;

namespace CyveTor.Server.Plugins.GoogleCalendar.Authentication;

public record AuthenticationSession(Configuration Configuration, bool IsTest);
