namespace OpenMSG.Parser;

/// <summary>
/// Tracks cumulative extraction volume across attachments, inline RTF images, and message bodies
/// within a single parse run. Prevents zip-bomb style resource exhaustion.
/// </summary>
public sealed class ExtractionBudget
{
    private readonly long _maxTotalExtractedBytes;
    private readonly long _maxSingleInlineImageBytes;
    private readonly long _maxTotalInlineImageBytes;

    /// <summary>
    /// Running totals; each one grows only while a charge fits under its cap.
    /// </summary>
    private long _extractedBytes;
    private long _inlineImageBytes;

    public ExtractionBudget(long maxTotalExtractedBytes, long maxSingleInlineImageBytes, long maxTotalInlineImageBytes)
    {
        _maxTotalExtractedBytes = maxTotalExtractedBytes;
        _maxSingleInlineImageBytes = maxSingleInlineImageBytes;
        _maxTotalInlineImageBytes = maxTotalInlineImageBytes;
    }

    /// <summary>
    /// True once a charge has been refused. Callers should stop producing more extracted content
    /// and report the run as a partial success.
    /// </summary>
    public bool Exhausted { get; private set; }

    /// <summary>
    /// Attempts to reserve <paramref name="bytes"/> from the global extraction budget.
    /// Returns false (and marks the budget exhausted) if the reservation would exceed the cap.
    /// </summary>
    public bool TryChargeExtracted(long bytes)
    {
        // Once exhausted, the budget stays exhausted, so even a later small charge that would fit
        // is refused.
        if (Exhausted)
        {
            return false;
        }

        // A negative size counts as a breach, so a corrupt length cannot lower the running total.
        if (bytes < 0 || _extractedBytes + bytes > _maxTotalExtractedBytes)
        {
            Exhausted = true;
            return false;
        }

        _extractedBytes += bytes;
        return true;
    }

    /// <summary>
    /// True when <paramref name="bytes"/> is within the per-image cap. Does not reserve budget.
    /// </summary>
    public bool WithinSingleImageLimit(long bytes) => bytes >= 0 && bytes <= _maxSingleInlineImageBytes;

    /// <summary>
    /// Attempts to reserve <paramref name="bytes"/> for inline RTF image extraction.
    /// </summary>
    public bool TryChargeInlineImage(long bytes)
    {
        // No Exhausted latch here: a refused image leaves the total unchanged, so a later, smaller
        // image can still fit.
        if (bytes < 0 || _inlineImageBytes + bytes > _maxTotalInlineImageBytes)
        {
            return false;
        }

        _inlineImageBytes += bytes;
        return true;
    }

    /// <summary>
    /// True when adding <paramref name="bytes"/> (if not yet charged) would exceed the cap.
    /// </summary>
    internal bool WouldExceed(long bytes) => Exhausted || bytes < 0 || _extractedBytes + bytes > _maxTotalExtractedBytes;
}
