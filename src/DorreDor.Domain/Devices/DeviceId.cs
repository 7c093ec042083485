namespace DorreDor.Domain.Devices;

/// <summary>
/// Represents a DorreDor device identifier.
/// </summary>
public readonly record struct DeviceId
{
    /// <summary>
    /// Initializes a new <see cref="DeviceId"/> from a DorreDor-formatted value.
    /// </summary>
    /// <param name="value">The serialized device identifier.</param>
    /// <exception cref="ArgumentException">Thrown if <paramref name="value"/> is not a valid device ID.</exception>
    public DeviceId(string value)
    {
        if (!TryParse(value, out var parsed))
        {
            throw new ArgumentException("A device ID must use the R1-XXXX-XXXX-XXXX format.", nameof(value));
        }

        // Stores the normalized text, not the caller's raw input.
        Value = parsed.Value;
    }

    /// <summary>
    /// Gets the serialized device ID.
    /// </summary>
    public string Value { get; private init; }

    /// <inheritdoc />
    public override string ToString() => Value;

    /// <summary>
    /// Attempts to parse a serialized device ID.
    /// </summary>
    /// <param name="value">The value to parse.</param>
    /// <param name="deviceId">The parsed device ID when successful.</param>
    /// <returns><see langword="true"/> if the value has a valid DorreDor device ID format; otherwise, <see langword="false"/>.</returns>
    public static bool TryParse(string? value, out DeviceId deviceId)
    {
        // Failure paths leave the default value, whose Value is null.
        deviceId = default;

        if (value is null)
        {
            return false;
        }

        // Trimming and upper-casing first means " r1-ab12-cd34-ef56 " parses and is stored as
        // "R1-AB12-CD34-EF56", so equality compares normalized forms.
        var normalized = value.Trim().ToUpperInvariant();

        // Length 17 is "R1-" plus three 4-character groups and two dashes; dashes must sit at
        // indexes 2, 7 and 12, e.g. "R1-AB12-CD34-EF56".
        if (normalized.Length != 17 || !normalized.StartsWith("R1-", StringComparison.Ordinal) ||
            normalized[7] != '-' || normalized[12] != '-')
        {
            return false;
        }

        // Starts at 3 to skip the already checked prefix; only ASCII letters and digits pass, so
        // non-ASCII letters are rejected.
        for (var i = 3; i < normalized.Length; i++)
        {
            if (i is 7 or 12)
            {
                continue;
            }

            if (!char.IsAsciiLetterOrDigit(normalized[i]))
            {
                return false;
            }
        }

        deviceId = new DeviceId { Value = normalized };

        return true;
    }
}
