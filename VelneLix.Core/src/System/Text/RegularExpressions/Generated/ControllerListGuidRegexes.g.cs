#nullable enable
#pragma warning disable CS0162, CS0219, CS1998, CS8981, SYSLIB1045

namespace System.Text.RegularExpressions.Generated
{
    using global::System;
    using global::System.CodeDom.Compiler;
    using global::System.Collections;
    using global::System.ComponentModel;
    using global::System.Globalization;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.RegularExpressions;
    using global::System.Threading;

    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.7010")]
    [SkipLocalsInit]
    internal sealed class Utility_ListOfGuidInString_0 : Regex
    {
        private Utility_ListOfGuidInString_0()
        {
            pattern = "[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}";
            roptions = RegexOptions.None;
            ValidateMatchTimeout(Utilities.s_defaultTimeout);
            internalMatchTimeout = Utilities.s_defaultTimeout;
            factory = new RunnerFactory();
            capsize = 1;
        }

        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly Utility_ListOfGuidInString_0 Instance = new();
        /// <summary>Provides a factory for creating <see cref="RegexRunner"/> instances to be used by methods on <see cref="Regex"/>.</summary>
        private sealed class RunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a <see cref="RegexRunner"/> used by methods on <see cref="Regex"/>.</summary>
            protected override RegexRunner CreateInstance() => new Runner();

            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed class Runner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    while (TryFindNextPossibleStartingPosition(inputSpan))
                    {
                        if (TryMatchAtCurrentPosition(inputSpan) || runtextpos == inputSpan.Length)
                        {
                            break;
                        }

                        runtextpos++;
                        if (Utilities.s_hasTimeout)
                        {
                            CheckTimeout();
                        }
                    }
                }

                /// <summary>Search <paramref name="inputSpan"/> starting from base.runtextpos for the next location a match could possibly start.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a possible match was found; false if no more matches are possible.</returns>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;

                    // Any possible match is at least 36 characters.
                    if (pos <= inputSpan.Length - 36)
                    {
                        ReadOnlySpan<char> span = inputSpan.Slice(pos);
                        for (int i = 0; i < span.Length - 35; i++) // Iterate until one character before we have less than 36 characters remaining.
                        {
                            int indexOfPos = span.Slice(i + 8).IndexOf('-');
                            if (indexOfPos < 0)
                            {
                                break;
                            }

                            i += indexOfPos;
                            if ((uint)(i + 18) >= (uint)span.Length)
                            {
                                break;
                            }

                            if (span[i + 13] != '-' ||
                                span[i + 18] != '-')
                            {
                                continue;
                            }

                            base.runtextpos = pos + i;
                            return true;
                        }
                    }

                    base.runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Determine whether <paramref name="inputSpan"/> at <paramref name="pos"/> is a match for the regular expression.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if the regular expression matches at the current position; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int matchStart = pos;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);
                    if ((uint)slice.Length >= 36 &&
                        char.IsAsciiHexDigit(slice[0]) &&
                        char.IsAsciiHexDigit(slice[1]) &&
                        char.IsAsciiHexDigit(slice[2]) &&
                        char.IsAsciiHexDigit(slice[3]) &&
                        char.IsAsciiHexDigit(slice[4]) &&
                        char.IsAsciiHexDigit(slice[5]) &&
                        char.IsAsciiHexDigit(slice[6]) &&
                        char.IsAsciiHexDigit(slice[7]) &&
                        slice[8] == '-' &&
                        char.IsAsciiHexDigit(slice[9]) &&
                        char.IsAsciiHexDigit(slice[10]) &&
                        char.IsAsciiHexDigit(slice[11]) &&
                        char.IsAsciiHexDigit(slice[12]) &&
                        slice[13] == '-' &&
                        char.IsAsciiHexDigit(slice[14]) &&
                        char.IsAsciiHexDigit(slice[15]) &&
                        char.IsAsciiHexDigit(slice[16]) &&
                        char.IsAsciiHexDigit(slice[17]) &&
                        slice[18] == '-' &&
                        char.IsAsciiHexDigit(slice[19]) &&
                        char.IsAsciiHexDigit(slice[20]) &&
                        char.IsAsciiHexDigit(slice[21]) &&
                        char.IsAsciiHexDigit(slice[22]) &&
                        slice[23] == '-' &&
                        char.IsAsciiHexDigit(slice[24]) &&
                        char.IsAsciiHexDigit(slice[25]) &&
                        char.IsAsciiHexDigit(slice[26]) &&
                        char.IsAsciiHexDigit(slice[27]) &&
                        char.IsAsciiHexDigit(slice[28]) &&
                        char.IsAsciiHexDigit(slice[29]) &&
                        char.IsAsciiHexDigit(slice[30]) &&
                        char.IsAsciiHexDigit(slice[31]) &&
                        char.IsAsciiHexDigit(slice[32]) &&
                        char.IsAsciiHexDigit(slice[33]) &&
                        char.IsAsciiHexDigit(slice[34]) &&
                        char.IsAsciiHexDigit(slice[35]))
                    {
                        pos += 36;
                        runtextpos = pos;
                        Capture(0, matchStart, pos);
                        return true;
                    }

                    return false;
                }
            }
        }
    }

    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.7010")]
    [SkipLocalsInit]
    internal sealed class Utility_ListOfGuidInString_1 : Regex
    {
        private Utility_ListOfGuidInString_1()
        {
            pattern = "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$";
            roptions = RegexOptions.None;
            ValidateMatchTimeout(Utilities.s_defaultTimeout);
            internalMatchTimeout = Utilities.s_defaultTimeout;
            factory = new RunnerFactory();
            capsize = 1;
        }

        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly Utility_ListOfGuidInString_1 Instance = new();
        /// <summary>Provides a factory for creating <see cref="RegexRunner"/> instances to be used by methods on <see cref="Regex"/>.</summary>
        private sealed class RunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a <see cref="RegexRunner"/> used by methods on <see cref="Regex"/>.</summary>
            protected override RegexRunner CreateInstance() => new Runner();

            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed class Runner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    if (TryFindNextPossibleStartingPosition(inputSpan) &&
                        !TryMatchAtCurrentPosition(inputSpan))
                    {
                        runtextpos = inputSpan.Length;
                    }
                }

                /// <summary>Search <paramref name="inputSpan"/> starting from base.runtextpos for the next location a match could possibly start.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a possible match was found; false if no more matches are possible.</returns>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;

                    // Any possible match is at least 36 characters.
                    if (pos <= inputSpan.Length - 36)
                    {
                        if (pos == 0)
                        {
                            return true;
                        }
                    }

                    base.runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Determine whether <paramref name="inputSpan"/> at <paramref name="pos"/> is a match for the regular expression.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if the regular expression matches at the current position; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int matchStart = pos;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);
                    // ^
                    if (pos != 0)
                    {
                        return false;
                    }

                    if ((uint)slice.Length >= 36 &&
                        char.IsAsciiHexDigit(slice[0]) &&
                        char.IsAsciiHexDigit(slice[1]) &&
                        char.IsAsciiHexDigit(slice[2]) &&
                        char.IsAsciiHexDigit(slice[3]) &&
                        char.IsAsciiHexDigit(slice[4]) &&
                        char.IsAsciiHexDigit(slice[5]) &&
                        char.IsAsciiHexDigit(slice[6]) &&
                        char.IsAsciiHexDigit(slice[7]) &&
                        slice[8] == '-' &&
                        char.IsAsciiHexDigit(slice[9]) &&
                        char.IsAsciiHexDigit(slice[10]) &&
                        char.IsAsciiHexDigit(slice[11]) &&
                        char.IsAsciiHexDigit(slice[12]) &&
                        slice[13] == '-' &&
                        char.IsAsciiHexDigit(slice[14]) &&
                        char.IsAsciiHexDigit(slice[15]) &&
                        char.IsAsciiHexDigit(slice[16]) &&
                        char.IsAsciiHexDigit(slice[17]) &&
                        slice[18] == '-' &&
                        char.IsAsciiHexDigit(slice[19]) &&
                        char.IsAsciiHexDigit(slice[20]) &&
                        char.IsAsciiHexDigit(slice[21]) &&
                        char.IsAsciiHexDigit(slice[22]) &&
                        slice[23] == '-' &&
                        char.IsAsciiHexDigit(slice[24]) &&
                        char.IsAsciiHexDigit(slice[25]) &&
                        char.IsAsciiHexDigit(slice[26]) &&
                        char.IsAsciiHexDigit(slice[27]) &&
                        char.IsAsciiHexDigit(slice[28]) &&
                        char.IsAsciiHexDigit(slice[29]) &&
                        char.IsAsciiHexDigit(slice[30]) &&
                        char.IsAsciiHexDigit(slice[31]) &&
                        char.IsAsciiHexDigit(slice[32]) &&
                        char.IsAsciiHexDigit(slice[33]) &&
                        char.IsAsciiHexDigit(slice[34]) &&
                        char.IsAsciiHexDigit(slice[35]))
                    {
                        // $
                        if (37 < slice.Length || 36 < slice.Length && slice[36] != '\n')
                        {
                            return false;
                        }

                        pos += 36;
                        runtextpos = pos;
                        Capture(0, matchStart, pos);
                        return true;
                    }

                    return false;
                }
            }
        }

    }

    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.7010")]
    internal static class Utilities
    {
        internal static readonly TimeSpan s_defaultTimeout = AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan timeout ? timeout : Regex.InfiniteMatchTimeout;
        internal static readonly bool s_hasTimeout = s_defaultTimeout != Regex.InfiniteMatchTimeout;
    }
}
