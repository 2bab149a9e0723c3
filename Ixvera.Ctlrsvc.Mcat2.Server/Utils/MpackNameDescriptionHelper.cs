/*
 * Generates the name and description for each of totalCount copies of a media pack family. A
 * single copy keeps both unchanged, while several copies get a " n" suffix numbered from 1, and
 * each suffixed name stays within 40 characters.
 */
using Ixvera.Ctlrsvc.MCat2.MediaPacks;
using Ixvera.Proglibs.Dus;
using System;

namespace Ixvera.Ctlrsvc.Mcat2.Utils
{
  class MpackNameDescriptionHelper
  {
    private static readonly int MaxNameLength = 40;
    private static readonly int MaxDescriptionLength = 200;

    private readonly int totalCount;
    private readonly string name;
    private readonly string description;
    private int currentCount = 0;

    internal MpackNameDescriptionHelper(MediaFamily family, int totalCount)
    {
      this.totalCount = totalCount;
      name = family.Name;
      description = family.Description;
    }

    internal Tuple<string, string> GetNewNameAndDescription()
    {
      Dus.Assert(currentCount < totalCount, "Already reached total count");
      ++currentCount;

      var newName = name;
      var newDescription = description;
      if (totalCount > 1)
      {
        var extensionString = $" {currentCount.ToString()}";
        // When the suffix would overflow, the name is cut to fit exactly: a 39-character name with
        // " 2" keeps 38 characters. The full name then moves into the description.
        if (name.Length + extensionString.Length > MaxNameLength)
        {
          newName = $"{name.Truncate(MaxNameLength - extensionString.Length)}{extensionString}";
          newDescription = ConcatNameDescription(name, description);
        }
        else
          newName = $"{name}{extensionString}";
      }

      return new Tuple<string, string>(newName, newDescription);
    }

    internal static string ConcatNameDescription(string name, string description)
    {
      return description.Length > 0
        ? $"{name}: {description}".Truncate(MaxDescriptionLength)
        : name;
    }
  }
}
