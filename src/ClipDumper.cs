/*
 * Collects every loaded AudioClip and writes a sorted, de-duplicated list to a text file in the
 * BepInEx config folder, one line per clip with its name, length in seconds to two decimals and
 * channel count, tab-separated. Any failure is logged as an error instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ParanoiaMod;

internal static class ClipDumper
{
    /// <summary>
    /// Dump every loaded AudioClip name to a text file, for finding the right audio entry names.
    /// </summary>
    public static void Dump()
    {
        try
        {
            var clips = Resources.FindObjectsOfTypeAll<AudioClip>();
            var lines = new List<string>();
            foreach (var c in clips)
            {
                if (c == null || string.IsNullOrEmpty(c.name))
                {
                    continue;
                }

                try
                {
                    lines.Add($"{c.name}\t{c.length:F2}s\t{c.channels}ch");
                }
                catch
                {
                    // If reading the length or channel count throws, the bare name is kept, so one
                    // clip cannot stop the dump.
                    lines.Add(c.name);
                }
            }

            // Distinct drops only identical lines, so same-named clips with different lengths both
            // stay; sorting ignores case.
            lines = lines.Distinct().OrderBy(l => l, StringComparer.OrdinalIgnoreCase).ToList();
            var path = Path.Combine(Paths.ConfigPath, "ParanoiaMod_AudioClips.txt");
            File.WriteAllLines(path, lines);
            Plugin.Log.LogInfo($"Dumped {lines.Count} audio clips to {path}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Clip dump failed: {e}");
        }
    }
}
