/*
 * Pairs an attempted edit with an optional error and an optional warning.
 */
namespace FftTrainer.Core;

public sealed record WriteResult(MemoryEdit Edit, string? Error, string? Warning = null);
