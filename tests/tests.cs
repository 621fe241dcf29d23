// The jobs, each driven through the player's own scene and frame code. The engine's statics are shared:
// the tests run one at a time.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class display
{
    // room 1: a later show listed first, one repeated with an excluded day; room 0: one excluded today, one with the
    // default minutes; room 2: one whose repeat ends before today, and a record with fewer than 11 fields
    const string datas = "6^Soirée^1^2025-07-04 22:00:00^1^^^^^60^2%%"
        + "1^Concert^1^2025-07-01 20:30:00^4^2025-07-02^Long A^Court A^0102^60^2%%"
        + "2^Relâche^0^2025-07-03 18:00:00^2^2025-07-04^^^^60^2%%3^Matinée^0^2025-07-04 11:00:00^1^^^^^^%%"
        + "4^Trio^2^2025-07-01 19:00:00^3^^^^^60^2%%5^Court^2^2025-07-04 12:00:00^1^^^^^60";

    /// <summary>
    /// Binding to port 0 lets the system choose a free loopback port, which is then released, so
    /// nothing listens there until a query is started on it.
    /// </summary>
    internal static int freeport()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    internal static string url(int port) => $"http://127.0.0.1:{port}/shows/query.php";

    // a first start, with this schedule saved (or none), the service at this port (or nothing listening)
    internal static player start(string saved = null, int port = 0)
    {
        // Deleting the file and calling Load empties the shared in-memory prefs, so nothing
        // carries over from an earlier test; Save writes the chosen schedule so that the new
        // player's own Load reads it back.
        File.Delete("playerprefs.json");
        PlayerPrefs.Load();
        if (saved != null) PlayerPrefs.SetString("datas", saved);
        PlayerPrefs.Save();
        return new player(url(port == 0 ? freeport() : port));
    }

    internal static void run(player p, double seconds)
    {
        // Frames run about 16 ms apart for the given real seconds, so every timer follows the wall
        // clock.
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(16)) p.frame();
    }

    // keys count only between the web exchanges: wait for the one under way, press, wait for the one it starts
    internal static string press(player p, KeyCode key, int times = 1)
    {
        // webphase is a private field of main, and a value above 3 counts as an exchange under
        // way; each wait lasts at most 300 frames, about 3 s. The loop makes 2 × times + 1 waits
        // and presses the key after each of the first times waits: with times = 2 that is wait,
        // press, wait, press, then three more waits. A last frame brings the screen up to date.
        var webphase = typeof(main).GetField("webphase", BindingFlags.Instance | BindingFlags.NonPublic);
        for (int n = 0; n <= 2 * times; n++)
        {
            for (int i = 0; i < 300 && (int)webphase.GetValue(p.scene) > 3; i++, Thread.Sleep(10)) p.frame();
            if (n < times) p.frame(key);
        }
        p.frame();
        return p.screen();
    }

    [Fact]
    public void thedisplaystarts()
    {
        var p = start();
        p.frame();
        var screen = p.screen();
        // With no saved schedule and nothing listening, caisse Z shows in its colour, with the
        // current hour and the date in French.
        Assert.Contains("nomcaisse: CAISSE STUDIO Z\n", screen);
        Assert.Contains("caissecolor: #73a9f5ff", screen);
        Assert.Matches(@"hour: \d?\d:\d\d:\d\d\n", screen);
        Assert.Contains("date: " + DateTime.Now.ToString("D", new System.Globalization.CultureInfo("fr-FR")), screen);
        float angle = p.scene.logo.transform.eulerAngles.z;
        p.frame();
        Assert.True(p.scene.logo.transform.eulerAngles.z > angle && p.scene.logo2.transform.eulerAngles.z > angle);
        // Return switches to the test clock that testmode drives, set on Friday 4 July 2025; with
        // no shows, only the close template is on.
        screen = press(p, KeyCode.Return);
        Assert.Contains("date: vendredi 4 juillet 2025\n", screen);
        Assert.Contains("active:  closetemplate", screen);
    }

    [Fact]
    public void choosingthecaisse()
    {
        var p = start(datas);
        // Caisse Z shows room 1's Concert. LeftArrow goes from Z to B to O, with B showing room
        // 0's Matinée, and RightArrow walks back.
        Assert.Contains("showtitle: Concert", press(p, KeyCode.Return));
        var screen = press(p, KeyCode.LeftArrow);
        Assert.Contains("nomcaisse: CAISSE STUDIO B\n", screen);
        Assert.Contains("caissecolor: #f57373ff", screen);
        Assert.Contains("showtitle: Matinée", screen);
        screen = press(p, KeyCode.LeftArrow);
        Assert.Contains("nomcaisse: CAISSE STUDIO O\n", screen);
        Assert.Contains("caissecolor: #73f573a2", screen);
        Assert.Contains("nomcaisse: CAISSE STUDIO B\n", press(p, KeyCode.RightArrow));
        // A new player made without start() keeps the prefs file, so B, the caisse chosen last,
        // comes back, and RightArrow from B reaches Z.
        p = new player(url(freeport()));
        p.frame();
        Assert.Contains("nomcaisse: CAISSE STUDIO B\n", p.screen());
        Assert.Contains("nomcaisse: CAISSE STUDIO Z\n", press(p, KeyCode.RightArrow));
    }

    [Fact]
    public void testmode()
    {
        var p = start();
        // Return sets the test clock to 10:00:00, and at pace 1 it stays there over 0.3 s. PageUp
        // and PageDown move it by an hour and UpArrow and DownArrow by a quarter hour: 10 + 1 − 2
        // gives 9:00, then 9:15, then 9:00 again.
        var screen = press(p, KeyCode.Return);
        Assert.Contains("hour: 10:00:00\n", screen);
        run(p, 0.3);
        screen = p.screen();
        Assert.Contains("hour: 10:00:00\n", screen);
        Assert.Contains("fpsText: 1 ", screen);
        Assert.Contains("hour: 11:00:00\n", press(p, KeyCode.PageUp));
        Assert.Contains("hour: 9:00:00\n", press(p, KeyCode.PageDown, 2));
        Assert.Contains("hour: 9:15:00\n", press(p, KeyCode.UpArrow));
        Assert.Contains("hour: 9:00:00\n", press(p, KeyCode.DownArrow));
        // Seven presses raise fpsText from 1 to 8, and then 0.3 s of frames carries the clock past
        // 9:10.
        Assert.Contains("fpsText: 8 ", press(p, KeyCode.JoystickButton0, 7));
        run(p, 0.3);
        var clock = DateTime.Parse(p.scene.hour.text);
        Assert.True(clock > DateTime.Parse("9:10:00"), p.scene.hour.text); // 5000 times the real pace
        // A second Return leaves test mode: fpsText is gone and the real hour shows again.
        screen = press(p, KeyCode.Return);
        Assert.DoesNotContain("fpsText", screen);
        Assert.Contains("hour: " + DateTime.Now.Hour + ":", screen);
    }

    [Fact]
    public void whatsnextatthiscaisse()
    {
        var p = start(datas);
        // At 10:00 on 4 July, Soirée is listed first, but the repeated Concert comes sooner at
        // 20:30, and its caisse opens 60 minutes earlier, at 19:30, shown in olive.
        var screen = press(p, KeyCode.Return);
        Assert.Contains("showtitle: Concert\nshowtel: Tel. réservations : 0102\nshowhour: 20:30\n"
            + "showshortdesc: Court A\nshowlongdesc: Long A\n", screen);
        Assert.Contains("statuscaisse: LA CAISSE OUVRIRA A : 19:30\n", screen);
        Assert.Contains("statuscaisse: #808000ff", screen);
        // Ten PageUp presses reach 20:00, inside that hour, so the status turns to open, in green.
        screen = press(p, KeyCode.PageUp, 10);
        Assert.Contains("statuscaisse: CAISSE OUVERTE\n", screen);
        Assert.Contains("statuscaisse: #008000ff", screen);
        // Three UpArrow presses give 20:45, past the 2 minutes that Concert stays listed after its
        // 20:30 start, so Soirée at 22:00 is next; two more hours leave nothing for the day.
        Assert.Contains("showtitle: Soirée", press(p, KeyCode.UpArrow, 3));
        Assert.Contains("active:  closetemplate", press(p, KeyCode.PageUp, 2));
    }

    [Fact]
    public void therulesofaschedule()
    {
        var p = start(datas);
        // At caisse B, Relâche is excluded today and Matinée at 11:00 has empty minute fields, so
        // the defaults apply: it is open at 10:00, still shown at 11:00 after four quarter hours,
        // and gone at 11:15.
        press(p, KeyCode.Return);
        var screen = press(p, KeyCode.LeftArrow);
        Assert.Contains("showtitle: Matinée", screen);
        Assert.Contains("statuscaisse: CAISSE OUVERTE\n", screen); // 60 minutes before by default
        Assert.Contains("showtitle: Matinée", press(p, KeyCode.UpArrow, 4)); // 2 minutes after by default
        Assert.Contains("active:  closetemplate", press(p, KeyCode.UpArrow));
        // Neither of room 2's records counts, so caisse O also shows the close template.
        Assert.Contains("active:  closetemplate", press(p, KeyCode.LeftArrow));
    }

    [Fact]
    public void startfromthesavedschedule()
    {
        // A show at 23:59:59 today in room 1 is read from the saved prefs on the first frame, with
        // no service and no key pressed.
        var p = start($"7^Ce soir^1^{DateTime.Today:yyyy-MM-dd} 23:59:59^1^^^^^60^2");
        p.frame();
        Assert.Contains("showtitle: Ce soir\n", p.screen());
        Assert.Contains("active: normaltemplate \n", p.screen());
    }
}

public class service
{
    /// <summary>
    /// The show rows as the service sends them, with the five characters of "*OKI*" cut off, for
    /// comparing with the saved datas.
    /// </summary>
    static string shows(query q) => Encoding.UTF8.GetString(q.answer("9$select id,name,room,firstdateandhour,"
        + "repeatnumber,excludedates,ltext,stext,resa,beforeshowstartopened,aftershowstartopened from prshows$1"))[5..];

    [Fact]
    public void schedulesync()
    {
        int port = display.freeport();
        using var q = new query(port);
        var p = display.start(null, port);
        // 11 s leave time for the first exchange, which saves stamp 1 and the shows; each later
        // 10.5 s run leaves time for the next check.
        display.run(p, 11);
        Assert.Equal(1, PlayerPrefs.GetInt("stamp", 0));
        Assert.Equal(shows(q), PlayerPrefs.GetString("datas", ""));
        Assert.Contains("showtitle: Visite des studios\n", p.screen());
        // answer runs the SQL between the first and the last '$', so these calls change the
        // service's database directly.
        q.answer("$update prshows set name='Visite guidée' where id=4$");
        display.run(p, 10.5);
        Assert.Contains("showtitle: Visite des studios\n", p.screen()); // the same stamp: nothing fetched
        q.answer("$update prstamp set value=2$");
        display.run(p, 10.5);
        Assert.Equal(2, PlayerPrefs.GetInt("stamp", 0));
        Assert.Contains("showtitle: Visite guidée\n", p.screen());
        // A fresh player with nothing listening still shows the renamed show, read back from the
        // prefs file.
        p = new player(display.url(display.freeport()));
        p.frame();
        Assert.Contains("showtitle: Visite guidée\n", p.screen());
    }

    [Fact]
    public void syncfailures()
    {
        int port = display.freeport();
        const string saved = "9^Ancien^1^2020-01-01 20:00:00^1^^^^^60^2";
        var p = display.start(saved, port);
        display.run(p, 11); // nothing listens
        Assert.Equal(saved, PlayerPrefs.GetString("datas", ""));
        using var q = new query(port);
        q.answer("$drop table prstamp$");
        // Without prstamp the service answers with the SQL error's message, so the saved schedule
        // and stamp 0 stay as they were.
        display.run(p, 10.5); // no "*OKI*"
        Assert.Equal(saved, PlayerPrefs.GetString("datas", ""));
        Assert.Equal(0, PlayerPrefs.GetInt("stamp", 0));
        // Once prstamp holds 7, the shows are fetched and saved under that stamp.
        q.answer("$create table prstamp (value integer); insert into prstamp values (7)$");
        display.run(p, 10.5);
        Assert.Equal(7, PlayerPrefs.GetInt("stamp", 0));
        Assert.Equal(shows(q), PlayerPrefs.GetString("datas", ""));
    }

    [Fact]
    public void showpicture()
    {
        string saved;
        // This first service only supplies the schedule to save and is disposed at once.
        using (var first = new query(display.freeport())) saved = shows(first);
        int port = display.freeport();
        var p = display.start(saved, port);
        Assert.Contains("showvisual: off", display.press(p, KeyCode.Return)); // nothing listens
        using var q = new query(port);
        // Once the service is up, the show's picture is fetched and shows as a 4x2 image.
        Assert.Contains("showvisual: on 4x2", display.press(p, KeyCode.PageUp));
        q.answer("$update prshows set picture1=X'00' where id=1$");
        Assert.Contains("showvisual: on 4x2", display.press(p, KeyCode.PageUp)); // fetched once
        var shown = p.scene.showvisual.texture;
        Assert.Contains("showvisual: off", display.press(p, KeyCode.LeftArrow)); // no image
        Assert.False(shown); // the last picture is freed
    }
}
