using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using XmlAnonymizer.Configuration;

namespace XmlAnonymizer.Core;

/// <summary>Match returned by the regex-based content detector.</summary>
public sealed record ContentDetection(int Index, int Length, SensitiveCategory Category, string Value);
