/*
 * Carries a progress message with an optional percentage, where a null Percent means no number is
 * known.
 */
using System.Text.Json.Serialization;

namespace AppBack.Services;

public sealed record ToolProgress(string Message, double? Percent = null);
