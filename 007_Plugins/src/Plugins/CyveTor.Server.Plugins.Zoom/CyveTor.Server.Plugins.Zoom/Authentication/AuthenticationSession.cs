/*
 * Pairs a Zoom configuration with a test flag for one authorization flow.
 */
using CyveTor.Server.Plugins.Zoom.Settings;

namespace CyveTor.Server.Plugins.Zoom.Authentication;

public record AuthenticationSession(Configuration Configuration, bool IsTest);
