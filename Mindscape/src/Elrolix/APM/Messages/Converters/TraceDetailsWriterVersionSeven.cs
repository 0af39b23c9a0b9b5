using Mindscape.Elrolix.APM.Messages.Binary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
  /// <summary>
  /// Version 7 of the profile format.
  /// </summary>
  /// <remarks>
  /// Version 7 introduces a Tag Index to store all distinct tags.
  /// </remarks>
  public class TraceDetailsWriterVersionSeven : TraceDetailsWriterVersionSix
  {
    /// <summary>
    /// Builds both the profile-level and call level tags sections.
    /// </summary>
    /// <remarks>
    /// This method writes the tag index, followed by the profile-level tags
    /// as a count and a list of offsets into the index, followed by the call
    /// tags as a count of calls and, for each call, its id, a count and a
    /// list of offsets into the index.
    /// </remarks>
    /// <param name="details">Used to retrieve tags for profile and calls.</param>
    /// <returns>Binary representation of the profile and all call level tags.</returns>
    public override byte[] WriteTags(ITraceDetails details)
    {
      // Build the tag index and its binary form.
      TagIndex tagIndex = BuildTagIndex(details);
      // The index is written first because every tag below is stored as its offset into it.
      byte[] tagIndexSection = WriteTagIndex(tagIndex, details);

      // Tags for each specific call
      var callTags = details.Calls?.Where(c => c.Tags?.Count > 0).ToList() ?? new List<ProfiledCall>();

      using (MemoryStream ms = new MemoryStream())
      using (BinaryWriter bin = new BinaryWriter(ms))
      {
        // Write the index.
        bin.Write(tagIndexSection);

        // Write the profile-level tags.
        if (details.Tags != null)
        {
          // The ushort casts cap tag counts and offsets at 65535. Larger values wrap and would no
          // longer match the index.
          var tags = details.Tags.TagSet;
          bin.Write((ushort) tags.Count);

          foreach (string tag in tags)
          {
            // Offset into tag index.
            int? tagIndexOffset = tagIndex.GetTagOffset(tag);

            // Every tag comes from BuildTagIndex, so a miss means the index and the written tags
            // have come apart. Throwing stops a section with dangling offsets from being written.
            if (tagIndexOffset == null)
              throw new InvalidOperationException("Encountered a trace tag that is not in the index. The tag cannot be written");

            bin.Write((ushort) tagIndexOffset);
          }
        }
        else
        {
          // A zero count is still written when there are no profile tags, so the call-tag section
          // always begins at a predictable place.
          bin.Write((ushort)0);
        }

        // Write the total count of method call tags.
        bin.Write((ushort) callTags.Count);
        // Only calls that have at least one tag are listed. Each entry is the call Id, a ushort
        // count and that many ushort offsets.
        foreach (var call in callTags)
        {
          var tags = call.Tags.TagSet;

          // Next struct
          // {
          //     Method Call Id
          //     Count (ushort)
          //     Tag List (Count offsets, ushort each)
          // }
          bin.Write(call.Id);

          // Count the number of tags for this call.
          bin.Write((ushort) tags.Count);

          foreach (string tag in tags)
          {
            // Offset into tag index.
            var tagIndexOffset = tagIndex.GetTagOffset(tag);

            if (tagIndexOffset == null)
              throw new InvalidOperationException("Encountered a call tag that is not in the index. The tag cannot be written");

            bin.Write((ushort)tagIndexOffset);
          }
        }

        return ms.ToArray();
      }
    }

    private byte[] WriteTagIndex(TagIndex tagIndex, ITraceDetails details)
    {
      // The list order decides each tag's position. GetTagOffset must use the same order, or the
      // offsets will point at the wrong tags.
      var tags = tagIndex.ToList();
      var count = (ushort) tags.Count();

      using (MemoryStream ms = new MemoryStream())
      using (BinaryWriter bin = new BinaryWriter(ms))
      {
        // We prefix the section with the count of tags.
        bin.Write(count);

        for (int i = 0; i < count; ++i)
        {
          string tag = tags[i];
          // Unlike the ASCII sections, tags are UTF-8, so the prefix holds the byte length, which
          // can exceed the char count.
          byte[] tagBytes = Encoding.UTF8.GetBytes(tag);

          bin.Write((ushort) tagBytes.Length);
          bin.Write(tagBytes);
        }

        return ms.ToArray();
      }
    }

    /// <summary>
    /// Builds an index of all distinct tags contained in the given trace.
    /// </summary>
    /// <remarks>
    /// This method does not create a serialized representation of the index,
    /// that is responsibility of a lower secton. The first part of this
    /// procedure simply extracts all tags from the trace, inserting unique
    /// tags into a singular index.
    /// </remarks>
    /// <param name="details">trace details to collect tags from</param>
    /// <returns>index of all distinct tags</returns>
    private TagIndex BuildTagIndex(ITraceDetails details)
    {
      // Build the index of all tags.
      var tagIndex = new TagIndex();

      // Extract the distinct tags along with their content

      // Consider the call tags.
      var callTags = details.Calls?
        .Where(c => c.Tags?.Count > 0)
        .SelectMany(c => c.Tags.TagSet) ?? Enumerable.Empty<string>();

      // Consider the profile tags.
      IEnumerable<string> tags = callTags;
      // Profile tags are added after call tags. Duplicates are merged by TagIndex.Add, so the
      // index holds each distinct tag only once.
      if (details.Tags != null)
      {
        tags = tags.Concat(details.Tags.TagSet);
      }

      // Insert each tag into the index.
      foreach (var tag in tags)
      {
        tagIndex.Add(tag);
      }

      return tagIndex;
    }
  }
}
