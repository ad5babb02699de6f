/*
 * Describes one download by its URL, length, validator, segment size and integer-keyed hashes;
 * Direct defaults to false.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Lanvevex;

/// <summary>
/// A with-expression copies the Hashes reference, so both records share and mutate the same
/// dictionary.
/// </summary>
public sealed record DownloadState(
    string Url,
    long Length,
    string Validator,
    int SegmentSize,
    Dictionary<int, string> Hashes,
    bool Direct = false);
