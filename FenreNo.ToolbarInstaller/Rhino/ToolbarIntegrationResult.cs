/*
 * Bundles an XML string and two flags into one immutable value with value equality.
 */
namespace FenreNo.Rhino;

internal readonly record struct ToolbarIntegrationResult(
    string Xml,
    bool Changed,
    bool RepairedLegacyServerMacro);
