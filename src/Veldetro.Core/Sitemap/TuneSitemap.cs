/*
 * Holds one instance of each page of the app and finds a page either by its type or by the first
 * part of a link's path.
 */
using System.Collections.Generic;
using System.Linq;
using Veldetro.Core.Sitemap.Account;
using Veldetro.Core.Sitemap.Auths;
using Veldetro.Core.Sitemap.Helps;
using Veldetro.Core.Sitemap.Exercises;
using Veldetro.Core.Sitemap.Home;
using Veldetro.Core.Sitemap.Lessons;
using Veldetro.Core.Sitemap.SheetMusic;
using Veldetro.Core.Sitemap.Synthesizers;
using Veldetro.Core.Sitemap.Tools;

namespace Veldetro.Core.Sitemap;

/// <summary>Every page of the app.</summary>
public class TuneSitemap
{
    /// <summary>
    /// FindPage returns the first page whose Path matches, so this order decides the winner if two
    /// pages share a Path.
    /// </summary>
    public IReadOnlyList<TuneSitePage> Pages { get; } = new TuneSitePage[] { new ToolsPage(), new HelpPage(), new SynthesizersPage(), new AccountPage(), new AuthPage(), new StartPage(), new SheetMusicPage(), new ExercisesPage(), new LessonsPage() };

    /// <summary>
    /// First throws when no page is of type T, whereas FindPage returns null.
    /// </summary>
    public T GetPage<T>() where T : TuneSitePage => Pages.OfType<T>().First();

    /// <summary>The page whose links start with <paramref name="path"/>, or null.</summary>
    public TuneSitePage? FindPage(string path) => Pages.FirstOrDefault(p => p.Path == path);
}
