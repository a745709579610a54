using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using UnityEngine;
using Veldetro.Core.Songs.Scores;

namespace Components.EngravedDocument
{
    /// <summary>
    /// Draws a score as document pages (textures): systems of <see cref="MeasuresPerSystem"/> measures, a five-line staff
    /// per staff of the part, each note a notehead placed by its beat across and its pitch up. A page counts the noteheads
    /// it issued and those that fell inside it (drawn).
    /// </summary>
    public class EngravedDocumentStage : MonoBehaviour
    {
        public const int PageWidth = 800, PageHeight = 1100, Margin = 50, MeasuresPerSystem = 4, StaffGap = 8, StaffHeight = 90;

        public class Page
        {
            public int Index { get; init; }
            public Texture2D Texture { get; init; }
            public int Issued { get; set; }
            public int Drawn { get; set; }

            /// <summary>Each drawn notehead's box on the page, by its note's id.</summary>
            public Dictionary<string, Rect> NoteHeads { get; } = new();
        }

        public List<Page> Pages { get; } = new();

        /// <summary>The pages the score being drawn will have.</summary>
        public int PageCount { get; private set; }

        public static EngravedDocumentStage Create(GameObject prefab) =>
            new GameObject((prefab != null ? prefab.name : "document") + "-stage").AddComponent<EngravedDocumentStage>();

        /// <summary>Draws the score's first part page by page, telling <paramref name="onPage"/> of each as it is done.</summary>
        public async UniTask<List<Page>> Render(IZContext context, Score score, Action<Page, int> onPage = null)
        {
            Clear();
            var part = score.Parts.First();
            var starts = part.Staves.FirstOrDefault()?.Measures.Select(m => m.BeatNumber).Distinct().OrderBy(b => b).ToList() ?? new List<long>();
            var systems = Enumerable.Range(0, (starts.Count + MeasuresPerSystem - 1) / MeasuresPerSystem).ToList();
            var systemHeight = StaffHeight * Math.Max(1, part.Staves.Count);
            var perPage = Math.Max(1, (PageHeight - 2 * Margin) / systemHeight);
            PageCount = Math.Max(1, (systems.Count + perPage - 1) / perPage);
            for (var index = 0; index < PageCount; index++)
            {
                var pixels = Enumerable.Repeat(new Color32(255, 255, 255, 255), PageWidth * PageHeight).ToArray();
                var page = new Page { Index = index, Texture = new Texture2D(PageWidth, PageHeight, TextureFormat.RGBA32, false) };
                foreach (var (system, row) in systems.Skip(index * perPage).Take(perPage).Select((s, r) => (s, r)))
                {
                    var from = starts[system * MeasuresPerSystem];
                    var to = system * MeasuresPerSystem + MeasuresPerSystem < starts.Count ? starts[system * MeasuresPerSystem + MeasuresPerSystem] : part.BeatDuration;
                    foreach (var (staff, s) in part.Staves.Select((st, i) => (st, i)))
                    {
                        var middle = Margin + row * systemHeight + s * StaffHeight + StaffHeight / 2;
                        for (var line = -2; line <= 2; line++)
                            Fill(pixels, Margin, middle + line * StaffGap, PageWidth - 2 * Margin, 1);
                        foreach (var note in staff.Measures.SelectMany(m => m.Marks).SelectMany(m => m.Notes)
                                     .Where(n => n.Pitch != null && n.BeatNumber >= from && n.BeatNumber < to))
                        {
                            page.Issued++;
                            var x = Margin + (int)((note.BeatNumber - from) * (PageWidth - 2 * Margin) / Math.Max(1, to - from));
                            var y = middle - (note.Pitch.Midi - (staff.Number == 1 ? 71 : 50)) * StaffGap / 2;
                            if (!Fill(pixels, x, y - 3, 7, 6)) continue;
                            page.Drawn++;
                            page.NoteHeads[note.GetScoreUuid()] = new Rect(x, y - 3, 7, 6);
                        }
                    }
                }
                page.Texture.SetPixels32(pixels);
                page.Texture.Apply();
                Pages.Add(page);
                onPage?.Invoke(page, PageCount);
                await UniTask.Yield();
            }
            context.Log.Information("[DOCUMENT] {title}: {pages} pages", score.Title, PageCount);
            return Pages;
        }

        /// <summary>Paints a black box (rows from the top); false when it lies outside the page.</summary>
        private static bool Fill(Color32[] pixels, int x, int y, int width, int height)
        {
            if (x < 0 || y < 0 || x + width > PageWidth || y + height > PageHeight) return false;
            for (var row = y; row < y + height; row++)
            for (var column = x; column < x + width; column++)
                pixels[(PageHeight - 1 - row) * PageWidth + column] = new Color32(0, 0, 0, 255);
            return true;
        }

        public void Clear()
        {
            foreach (var page in Pages) Destroy(page.Texture);
            Pages.Clear();
            PageCount = 0;
        }

        public static void SavePng(Texture2D texture, string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, texture.EncodeToPNG());
        }
    }
}
