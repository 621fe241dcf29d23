/*
 * Runs a box-office display for one of three caisses. It keeps a show schedule cached in
 * PlayerPrefs, polls a web query service for a changed stamp, and shows the next show for this
 * caisse today with its picture and opening status. Start reads the cached stamp, schedule text
 * and caisse number, then calls parse; parse expands every show into dated entries and calls fill,
 * which calls sort and writes the UI. Update steps the webphase state machine once per frame:
 * wait, fetch the stamp, fetch the schedule only when the stamp changed, save it, then reparse;
 * fill can switch the machine to phase 105 to fetch one picture. The request coroutines report
 * only through the shared fields webresult, webdata and webbindata, which the state machine polls.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections;
using UnityEngine.Networking;

public class main : MonoBehaviour
{
    /// <summary>
    /// Compared with oneshow.room in fill to pick this caisse's show; the left and right arrows
    /// wrap it inside 0..2 and store it under the "thiscaisseis" PlayerPrefs key that Start reads
    /// back.
    /// </summary>
    private int thiscaisseis=1;    //which caisse are we: set from 0 to 2 !
    /// <summary>
    /// Starts at 1, not 0, so the first stamp query comes about 10 seconds after Start, which sets
    /// lasttime. Keys are only handled while this is 3 or less.
    /// </summary>
    private int webphase=1;
    // web state machine: 0 timestamp, 1 wait 10 seconds, 2..6 check stamp and load shows, 105..106 load image
    public string queryurl="https://schedule.example/shows/query.php"; // the schedule service
    private string[] roomname={"STUDIO B","STUDIO Z","STUDIO O"};
    public Text debug;
    public TMP_Text hour;
    public TMP_Text hour2;
    public TMP_Text date;
    public TMP_Text date2;
    public RectTransform RC;
    private int thetime;
    private Vector2 omin;
    private Vector2 omax;
    private float vpos;
    /// <summary>
    /// Values 2 to 8 also make Update advance CURTIME by the frame time multiplied by 1, 10, 50,
    /// 100, 500, 1000 or 5000. The Return or joystick key cycles through 0..8.
    /// </summary>
    private int testmode;   // testmode==0 -> normal, testmode==1 -> testmode actif
    /// <summary>
    /// Set to 0 before each request and set by the coroutine when it finishes; the state machine
    /// only moves on once it is non-zero.
    /// </summary>
    private int webresult; // 0 = waiting ; 1 = done ok ; -1 = unable to contact ; -2 = not a valid answer
    private string webdata; // received text
    private byte[] webbindata; // received picture
    /// <summary>
    /// One schedule row. Its fields arrive in the caret-separated order that parse reads.
    /// </summary>
    private class oneshow
    {
        public int id;      // #id 
        public string name; // show name
        public int room;    // room number (0..2)
        public DateTime firstdh; // the first date
        /// <summary>
        /// Number of consecutive days starting at firstdh; excluded days are skipped, so dhlist can
        /// be shorter than this.
        /// </summary>
        public uint repeat;   // how many dates in total
        /// <summary>
        /// Only the year, month and day of these entries are compared in parse; their time of day
        /// is ignored.
        /// </summary>
        public List<DateTime> excluded=new();   // vectors of excluded dates
        /// <summary>
        /// Built by adding one day at a time from firstdh, so it is in ascending order and every
        /// entry keeps firstdh's time of day.
        /// </summary>
        public List<DateTime> dhlist=new(); // the expanded list
        /// <summary>
        /// Raw encoded picture bytes. fill clears this on every show before it requests a picture,
        /// so at most one show holds bytes at a time.
        /// </summary>
        public byte[] img; // the show image
        public string ltext;  // long text
        public string stext;  // short text
        public string resa;
        /// <summary>
        /// Minutes before the start when the caisse opens; parse uses 60 when the field does not
        /// parse.
        /// </summary>
        public Int32 beforshowopen;
        /// <summary>
        /// Minutes after the start during which sort still lists today's entry; parse uses 2 when
        /// the field does not parse.
        /// </summary>
        public Int32 aftershowclose;
    };
    /// <summary>
    /// A pair of indices into shows and into that show's dhlist. It is only meaningful until parse
    /// replaces shows.
    /// </summary>
    private struct showtime
    {
        public int shownum;  // which show in the shows list
        public int dhnum;     // which dhlist in this show
    };
    List<oneshow> shows=new(); // none until a schedule is parsed
    public GameObject template1;
    public GameObject template2;
    public GameObject templated;
    
    /// <summary>
    /// Rebuilt on every sort call. It holds today's remaining entries and all of the next day's
    /// entries for every room, in time order.
    /// </summary>
    private List<showtime> nextshows; // class 'nextshows' : time sorted shows associated with this caisse
    public TMP_Text showtitle;
    public TMP_Text showtel;
    public TMP_Text showhour;
    public TMP_Text showshortdesc;
    public TMP_Text showlongdesc;
    public RawImage showvisual;
    public GameObject normaltemplate;
    public GameObject closetemplate;
    /// <summary>
    /// Set by fill when a picture is requested and read in phase 106: the id goes into imageid, and
    /// the position says which show keeps the bytes.
    /// </summary>
    private int expectedimageid;
    private int expectedimagepos;
    /// <summary>
    /// Stamp of the schedule saved in PlayerPrefs. Phase 4 compares it with the server's value to
    /// decide whether to download again.
    /// </summary>
    private int stamp;
    private int lasttime;
    private string datas;
    /// <summary>
    /// Parsed in phase 4 and copied to stamp in phase 6, only after the new schedule has been
    /// saved.
    /// </summary>
    private int rstamp;
    /// <summary>
    /// Id of the show whose picture is in showvisual. -1 means none yet, and -2 is set after a
    /// failed download so the next fill asks again.
    /// </summary>
    private int imageid=-1;
    public TMP_Text nomcaisse;
    public TMP_Text nomcaisse2;
    public TMP_Text statuscaisse;
    public Image caissecolor;
    /// <summary>
    /// The time every display decision uses: DateTime.Now while testmode is 0, otherwise a clock
    /// that keys and test speeds move.
    /// </summary>
    private DateTime CURTIME;
    public float deltaTime = 0.0f; // For FPS
    public Text fpsText;
    public Text fpsText2;
    KeyCode DPAD_CENTER = (KeyCode)10;
    /// <summary>
    /// Both stay -1 until the first Update, which seeds them with the current managed heap size.
    /// They are only shown in test mode.
    /// </summary>
    long maxmem=-1;
    long minmem=-1;
    private float gfps=0.0f;
    private int phase=0;
    List<GameObject> addedg = new();
    public GameObject logo;
    public GameObject logo2;

    /// <summary>
    /// Loads the cached state so the display can be filled before any network answer arrives.
    /// </summary>
    void Start()
    {
        omax=new Vector2(RC.offsetMax.x,RC.offsetMax.y);
        omin=new Vector2(RC.offsetMin.x,RC.offsetMin.y);
        thetime=Environment.TickCount;
        Screen.sleepTimeout = SleepTimeout.NeverSleep; // never sleep
        lasttime=Environment.TickCount; // time stamp
        stamp=PlayerPrefs.GetInt("stamp",0); // load the stamp
        datas=PlayerPrefs.GetString("datas",""); // load the data
        thiscaisseis=PlayerPrefs.GetInt("thiscaisseis",1);
        CURTIME=DateTime.Now; // parse() fills the display: it needs the time
        // With no cached schedule the scene keeps its starting layout until the first download
        // reaches parse.
        if(datas.Length>0)
        {
            parse();
        }
   }

    /// <summary>
    /// Builds nextshows from every show, in every room, that is still on today's calendar day or
    /// falls on the next calendar day, then orders them by date and time.
    /// </summary>
    void sort(DateTime today)
    {
        // Midnight at the start of the following day, used only for its year, month and day.
        DateTime finalday=new DateTime (today.Year,today.Month,today.Day)+new TimeSpan(24,0,0);
        
        nextshows=new ();   // retval
        int n, m;   // index, index
        for(n=0;n<shows.Count;n++) // go over shows
        {
            for(int km=0;km<shows[n].dhlist.Count;km++)  // over this show dates
            {
                if(shows[n].dhlist[km].Year==today.Year)
                {
                    if(shows[n].dhlist[km].Month==today.Month)
                    {
                        if(shows[n].dhlist[km].Day==today.Day)
                        {
                            // The cutoff is today minus aftershowclose minutes. At 20:00 with the
                            // default 2, a 19:59 entry is kept (after 19:58) and a 19:57 entry is
                            // dropped.
                            DateTime lastch=today-new TimeSpan(0,shows[n].aftershowclose,0);
                            if(shows[n].dhlist[km]>lastch) // the whole date: just after midnight, lastch is yesterday
                            {
                                showtime enew;
                                enew.shownum=n;
                                enew.dhnum=km;
                                nextshows.Add(enew); // and add it to start
                            }
                        }
                    }
                }
                // Next-day entries are added whatever their time.
                if(shows[n].dhlist[km].Year==finalday.Year)
                {
                    if(shows[n].dhlist[km].Month==finalday.Month)
                    {
                        if(shows[n].dhlist[km].Day==finalday.Day) // if after today, but in the next 24H
                        {
                            showtime enew;
                            enew.shownum=n;
                            enew.dhnum=km;
                            nextshows.Add(enew); // and add it
                        }
                    }
                }
            }
        }
        
        // The comparison only uses n. When a pair is out of order, they are swapped, n becomes -1
        // and the break leaves the inner loop, so the outer loop starts again at 0. It finishes
        // after a pass with no swap.
        for(n=0;n<nextshows.Count-1;n++)    // now time sort is double index ! bubble sort and should be done rarely, so why bother
        {
            for(m=0;m<nextshows.Count-1;m++)    // ahem this is bouble bad, as probably needing up to m passes every time !!but well we are only one single page don't care
            {
                int n1, dh1, n2, dh2;
                int h1, h2, mn1, mn2, s1, s2, y1, y2, o1, o2, d1, d2;
                n1=nextshows[n].shownum;
                dh1=nextshows[n].dhnum;
                n2=nextshows[n+1].shownum;
                dh2=nextshows[n+1].dhnum;
                h1 = shows[n1].dhlist[dh1].Hour;                                    
                mn1 = shows[n1].dhlist[dh1].Minute;
                s1 = shows[n1].dhlist[dh1].Second;
                h2 = shows[n2].dhlist[dh2].Hour;
                mn2 = shows[n2].dhlist[dh2].Minute;
                s2 = shows[n2].dhlist[dh2].Second;              
                y1=shows[n1].dhlist[dh1].Year;
                o1=shows[n1].dhlist[dh1].Month;
                d1=shows[n1].dhlist[dh1].Day;
                y2=shows[n2].dhlist[dh2].Year;
                o2=shows[n2].dhlist[dh2].Month;
                d2=shows[n2].dhlist[dh2].Day;                
               
                // Compares year, month, day, hour, minute, then second. Two entries at the same
                // second are not swapped, so they keep the order they were added in. For example,
                // tomorrow 10:00 moves after today 21:00 because the day is larger.
                if((y1>y2) || (y1==y2 && (o1>o2 || (o1==o2 && (d1>d2 || (d1==d2 && (h1>h2 || (h1==h2 && (mn1 > mn2 || mn1==mn2 && s1 > s2)))))))))
                {
                    // we are going to swap them, reset the COUNTER index and the iterations
                    showtime sh1 = nextshows[n];
                    showtime sh2 = nextshows[n+1];
                    nextshows[n+1]=sh1;
                    nextshows[n]=sh2;
                    // The outer loop's n++ turns this into 0.
                    n=-1;   // we will get back to the top because we have to redo !
                    break;   // break the for loop, and restart from 0 !
                }              
            }
        }       
    }
 
    /// <summary>
    /// Shows the earliest entry in nextshows that falls on CURTIME's day and belongs to this
    /// caisse's room. When there is none, it shows the closed template.
    /// </summary>
    void fill()     // what's next
    {
        DateTime datim;
        int x;
        
        datim=CURTIME;
        sort(datim); // sort the shows!      
        
        int n=0;
        for(;n<nextshows.Count;n++)
        {
            int hr=nextshows[n].dhnum;
            int sr=nextshows[n].shownum;
            // Because nextshows is sorted and the search stops at the first match, the first of
            // today's matching entries in time order is the one displayed.
            if(datim.Year==shows[sr].dhlist[hr].Year && datim.Month==shows[sr].dhlist[hr].Month && datim.Day==shows[sr].dhlist[hr].Day && shows[sr].room==thiscaisseis)  // the day is correct and it's this caisse's show
            {
                showtitle.text=shows[sr].name;
                showtel.text="Tel. réservations : "+shows[sr].resa;
                // The hour is not padded and the minute is padded to two digits, so 9h05 shows as
                // 9:05.
                showhour.text=shows[sr].dhlist[hr].Hour.ToString()+":"+(shows[sr].dhlist[hr].Minute).ToString("D2");
                showshortdesc.text=shows[sr].stext;
                showlongdesc.text=shows[sr].ltext;
                // The picture is only reloaded when a different show is selected, so calling fill
                // every frame from the key handlers does not decode it again.
                if(imageid!=shows[sr].id)
                {
                    // Bytes cached by phase 106 are decoded straight into a new texture without a
                    // network request.
                    if(shows[sr].img!=null)    // perhaps not loaded yet
                    {
                        Destroy(showvisual.texture); // free the last picture
                        showvisual.texture=new Texture2D(2, 2);
                        if(((Texture2D)showvisual.texture).LoadImage(shows[sr].img))
                        {
                            imageid=shows[sr].id;
                            showvisual.enabled=true;
                        }
                    }
                    else
                    {
                        // Releases every cached picture so only the show about to be loaded keeps
                        // bytes.
                        for(x=0;x<shows.Count;x++)
                        {
                            if(shows[x].img!=null)
                            {
                                shows[x].img=null;
                            }
                        }
                        webbindata=null;
                        showvisual.enabled=false;
                        expectedimageid=shows[sr].id;       // start load image
                        expectedimagepos=sr;                // load it here
                        // Asks the query service for the picture column of the row with this
                        // show's id. The reply is raw bytes with no text marker.
                        StartCoroutine(GetBinRequest (queryurl+"?r=9$select%20picture1%20from%20prshows%20where%20id="+shows[sr].id+"$1"));
                        Debug.Log("Loading image #"+expectedimageid);
                        webresult=0;
                        // This overrides the current phase. In phases 4 and 6 webphase is set to 0
                        // before fill runs, so a jump made here is not undone.
                        webphase=105;
                    }
                }
                TimeSpan caissedelta; // caisse dateTime in hours relative to current time
                caissedelta = shows[sr].dhlist[hr]-datim;
                // Example: show at 20:30 with beforshowopen 60. At 19:45 the delta is 2700 s, at
                // most 3600, so the caisse is open. At 19:00 it is 5400 s, so the text says it
                // opens at 19:30. A show already started has a negative delta and counts as open.
                if(caissedelta.TotalSeconds<=shows[sr].beforshowopen*60)
                {
                    statuscaisse.text="CAISSE OUVERTE";
                    statuscaisse.color=new Color32(0x00,0x80,0x00,255);
                }
                else
                {
                    DateTime caissecurrentday=shows[sr].dhlist[hr]-new TimeSpan(0,shows[sr].beforshowopen,0);
                    statuscaisse.text="LA CAISSE OUVRIRA A : "+caissecurrentday.Hour+":"+(caissecurrentday.Minute).ToString("D2");
                    statuscaisse.color=new Color32(0x80,0x80,0x00,255);
                }
                break;
            }
        }
        // n only reaches Count when the loop ends without a break, meaning nothing for this caisse
        // today.
        if(nextshows.Count==n) // we have found no more shows
        {
            closetemplate.SetActive(true);
            normaltemplate.SetActive(false);
        }
        else
        {
            closetemplate.SetActive(false);
            normaltemplate.SetActive(true);
        }
    }
     
     /// <summary>
     /// Rebuilds shows from datas. Records are split on "%%" and fields on '^', and records with
     /// fewer than 11 fields are skipped. A field that fails TryParse leaves its default: id and
     /// room 0, repeat 0 so no dates, and firstdh DateTime.MinValue.
     /// </summary>
     void parse()
     {
        // Drops picture bytes held by the old list before it is replaced.
        if(shows!=null)
        {
            for(int mi=0;mi<shows.Count;mi++)
            {
                shows[mi].img=null;
            } 
        }      
        shows=new();
        string[] parsel=datas.Split("%%");
        foreach(string s in parsel)
        {
            string[] s2 = s.Split('^');
            if(s2.Length>=11)// 0 id, 1 name, 2 room, 3 firstdh, 4 repeat, 5 excluded, 6 ltext, 7 stext, 8 resa, 9 before 10 after
            {
                oneshow eshow=new();
                int.TryParse(s2[0],out eshow.id);
                eshow.name=s2[1];
                int.TryParse(s2[2],out eshow.room);
                // DateTime.TryParse reads the text with the current culture's date format.
                DateTime.TryParse(s2[3],out eshow.firstdh);
                uint.TryParse(s2[4],out eshow.repeat);
                // Excluded dates are separated by ';'. Entries that do not parse, including empty
                // ones, are dropped.
                string[] ex = s2[5].Split(';');
                foreach(string sx in ex)
                {
                    DateTime xd;
                    if(DateTime.TryParse(sx,out xd))
                    {
                        eshow.excluded.Add(xd); // if OK it will be added
                    }
                }
                eshow.ltext=s2[6];
                eshow.stext=s2[7];
                eshow.resa=s2[8];
                if(!Int32.TryParse(s2[9],out eshow.beforshowopen))
                {
                    eshow.beforshowopen=60; // if not set : 60 minutes before
                }
                if(!Int32.TryParse(s2[10],out eshow.aftershowclose))
                {
                    eshow.aftershowclose=2; // if not set : 2 minutes after
                }
                eshow.img=null;
                //build the entire dates list : firstdh + all! because comparisons will be faster.. EXCEPT exclusions !
                DateTime ddh=eshow.firstdh;
                // Example: firstdh is day D at 20:30, repeat is 3 and day D+1 is excluded. dhlist
                // then holds D 20:30 and D+2 20:30.
                for(int km=0;km<eshow.repeat;km++)  // repeat the #repeat number of days starting at firstds
                {
                    int f=0;
                    for(;f<eshow.excluded.Count;f++)   // look for equality with exclusion dates
                    {
                        if(eshow.excluded[f].Year==ddh.Year)
                        {
                            if(eshow.excluded[f].Month==ddh.Month)
                            {
                                if(eshow.excluded[f].Day==ddh.Day)
                                {
                                    // it will fail and move to next
                                    break;
                                }
                            }
                        }
                    }
                    // f only reaches Count when the inner search ran to the end without a break,
                    // so no excluded day matched.
                    if(f==(eshow.excluded.Count)) // we went up to the end : there is really no match
                    {
                        eshow.dhlist.Add(ddh); // Add the datetime (unless it's excluded)
                    }
                    ddh+=new TimeSpan(1,0,0,0);    // move ripple'ahead : one day
                }
                shows.Add(eshow);
            }       
        }
        // Every parse refreshes the display right away, both from Start and after a download.
        fill();
     }
    
    /// <summary>
    /// Runs as a Unity coroutine on the main thread and resumes once the request completes. It
    /// reports through webdata and webresult only.
    /// </summary>
    IEnumerator GetRequest(string uri)     // probably in another thread ?
    {      
        using (UnityWebRequest webRequest = UnityWebRequest.Get(uri))
        {
            // Request and wait for the desired page.
            yield return webRequest.SendWebRequest();
            if(webRequest.result==UnityWebRequest.Result.Success)
            {
                webdata = webRequest.downloadHandler.text;

                // A valid reply starts with the "*OKI*" marker, which is removed before the state
                // machine reads webdata. Any other body is logged and gives -2.
                if(webdata.Length>=5 && webdata.Substring(0,5)=="*OKI*")
                {
                    webresult=1; 
                    webdata=webdata.Substring(5);
                }
                else
                {
                    Debug.LogWarning(webRequest.downloadHandler.text);
                    webresult=-2;
                }
            }
            else
            {
                Debug.LogWarning("Can't get "+uri);
                webresult=-1;
            }
        }
    }
    
   /// <summary>
   /// Same pattern as GetRequest but keeps the raw bytes and checks for no marker.
   /// </summary>
   IEnumerator GetBinRequest(string uri)     // probably in another thread ?
    {      
        using (UnityWebRequest webRequest = UnityWebRequest.Get(uri))
        {
            // Request and wait for the desired page.
            yield return webRequest.SendWebRequest();
            if(webRequest.result==UnityWebRequest.Result.Success)
            {
                webbindata = webRequest.downloadHandler.data;

                // Any non-null body counts as success, even an empty one. Phase 106 then handles
                // bytes that do not decode.
                if(webbindata!=null && webbindata.Length>=0)
                {
                    webresult=1;
                }
                else
                {
                    webresult=-2;
                }
            }
            else
            {
                Debug.LogWarning("Can't get "+uri);
                webresult=-1;
            }
        }
    }
    
     /// <summary>
     /// Each frame: tracks memory, advances the test clock, handles keys, labels the caisse, steps
     /// the web state machine, and draws the clock text.
     /// </summary>
     void Update() // at each frame
    {       
        long totalMemory      = GC.GetTotalMemory(false);
        if(maxmem==-1)
        {
            maxmem=totalMemory;
        }
        else
        {
            // A full collection is forced each time the heap grows past the highest size seen so
            // far.
            if(maxmem<totalMemory)
            {
                GC.Collect();
            }
            maxmem=Math.Max(totalMemory,maxmem);
        }
        if(minmem==-1)
        {
            minmem=totalMemory;
        }
        else
        {
            minmem=Math.Min(totalMemory,minmem);
        }
        if(testmode>0)
        {
            // deltaTime moves 10% toward the latest frame time per frame, and gfps then moves 1%
            // toward the resulting rate, so the displayed FPS changes slowly.
            deltaTime += (Time.deltaTime - deltaTime) * 0.1f;
            float fps = 1.0f / deltaTime;
            gfps=(gfps*99+fps)/100;
            fpsText.text  =  testmode.ToString()+" "+webphase.ToString()+" "+Mathf.Ceil(gfps).ToString()+" "+minmem.ToString()+" "+totalMemory+" "+maxmem.ToString()+" "+Application.version;
            fpsText2.text=fpsText.text;
        }
        else
        {
            fpsText.text="";
            fpsText2.text="";
        }
        if(testmode>1)
        {
            // Example: a 16 ms frame at testmode 5 moves CURTIME forward by 1600 ms.
            int deltam=(int)(Time.deltaTime*1000);
            switch(testmode)
            {
                case 2:
                    CURTIME+=new TimeSpan(0,0,0,0,deltam);
                    break;
                case 3:
                    CURTIME+=new TimeSpan(0,0,0,0,deltam*10);
                    break;
                case 4:
                    CURTIME+=new TimeSpan(0,0,0,0,deltam*50);
                    break;
                case 5:
                    CURTIME+=new TimeSpan(0,0,0,0,deltam*100);
                    break;
                case 6:
                    CURTIME+=new TimeSpan(0,0,0,0,deltam*500);
                    break;
                case 7:
                    CURTIME+=new TimeSpan(0,0,0,0,deltam*1000);
                    break;
                case 8:
                    CURTIME+=new TimeSpan(0,0,0,0,deltam*5000);
                    break;
                default:    // never sgould be there
                    break;
            }
        }    
        // Keys are ignored while the machine is in phases 4 to 6 or 105 to 106.
        if( webphase<=3)
        {
            // global key managements : up and down date / hour, superspeed , left, right caisseid
            if(Input.GetKeyDown (KeyCode.JoystickButton0)|| Input.GetKeyDown (KeyCode.Return))   // dpad center
            { 
                testmode++; // test test test time
                if(testmode==9)     // max value : 8
                {
                    testmode=0; // none
                }
                if(testmode==1)     // if starting go to reference : 4/7/2025 10:00:00
                {
                    CURTIME=new DateTime(2025,7,4,10,0,0);
                }
                fill();
            }
            // GetKey fires on every frame the key is held, so holding PageUp keeps advancing by an
            // hour per frame. Return and the left and right arrows use GetKeyDown and fire once
            // per press.
            if(Input.GetKey (KeyCode.PageUp))   // increase by one hour
            {
                CURTIME+=new TimeSpan(1,0,0);
                fill();
            }
            if(Input.GetKey (KeyCode.PageDown))   // decrease by one hour
            {
                CURTIME-=new TimeSpan(1,0,0);
                fill();
            }
            if(Input.GetKey (KeyCode.UpArrow))   // increase by 15 minutes
            {
                CURTIME+=new TimeSpan(0,15,0);
                fill();
            }
            if(Input.GetKey (KeyCode.DownArrow))   // decrease by 15 minutes
            {
                CURTIME-=new TimeSpan(0,15,0);
                fill();
            }
            if(Input.GetKeyDown(KeyCode.LeftArrow))
            {
                thiscaisseis--;
                if(thiscaisseis==-1)
                {
                    thiscaisseis=2;
                }
                // A failed save is ignored; the new caisse number still applies until the app
                // restarts.
                try{PlayerPrefs.SetInt("thiscaisseis",thiscaisseis);PlayerPrefs.Save();}catch(Exception){}
                fill();
            }
            if(Input.GetKeyDown(KeyCode.RightArrow))
            {
                thiscaisseis++;
                if(thiscaisseis==3)
                {
                    thiscaisseis=0;
                }
                try{PlayerPrefs.SetInt("thiscaisseis",thiscaisseis);PlayerPrefs.Save();}catch(Exception){}
                fill();
            }
        }
        // Resets the clock every frame in normal mode, so time keys only have a lasting effect
        // while testmode is above 0.
        if(testmode==0) // normal running is current date/time
        {
            CURTIME=DateTime.Now;

        }
        //-------------------------------------------COMMON---------------------------------------------
        switch(thiscaisseis) // dependent on THIS CAISSE ID
        {
            case 0:
                caissecolor.color=new Color32(0xf5,0x73,0x73,255);
                nomcaisse.text="CAISSE STUDIO B";
                break;
            case 1:
                caissecolor.color=new Color32(0x73,0xa9,0xf5,255);
                nomcaisse.text="CAISSE STUDIO Z";
                break;
            case 2:
                caissecolor.color=new Color32(0x73,0xf5,0x73,0xa2);
                nomcaisse.text="CAISSE STUDIO O";
                break;
        }
        nomcaisse2.text=nomcaisse.text;
        //---------------------------------------------------------------------------------------------
        switch(webphase)
        {
            // Phases 0 and 1 run a 10-second pause between polls based on Environment.TickCount
            // milliseconds.
            case 0: // first phase: timestamp
                lasttime=Environment.TickCount;
                webphase++;
                break;
            case 1: // wait 10 seconds
                if((Environment.TickCount-lasttime)>10000)
                {
                    webphase++;
                }
                break;
            case 2:
                webresult=0;
                // Asks only for the current stamp value, a small reply, so the full schedule is
                // downloaded only when the stamp changes.
                StartCoroutine(GetRequest (queryurl+"?r=9$select%20value%20from%20prstamp$1"));
                webphase=3;
                break;
            case 3:
                if(webresult==1)
                {
                    webphase=4;
                }
                if(webresult<0)
                {
                    webphase=0; // restart all
                }
                break;
            case 4:
                // If the reply does not parse, rstamp becomes 0.
                int.TryParse(webdata,out rstamp);
                if(stamp==rstamp)   // nothing to do
                {
                    webphase=0;
                    fill();
                }
                else
                {
                    webresult=0;
                    // The columns are requested in the same order that parse reads the fields by
                    // index.
                    StartCoroutine(GetRequest (queryurl+"?r=9$select%20id,name,room,firstdateandhour,repeatnumber,excludedates,ltext,stext,resa,beforeshowstartopened,aftershowstartopened%20from%20prshows$1"));
                    webphase=5;
                }
                break;
            case 5:
                if(webresult==1)
                {
                    webphase=6;
                }
                if(webresult<0)
                {
                    webphase=0; // retry later
                }
                break;
            case 6:
                // The reply is saved before stamp and datas change. If saving fails, the download
                // is discarded and retried on the next poll.
                try
                {
                    PlayerPrefs.SetString("datas",webdata);
                    PlayerPrefs.SetInt("stamp",rstamp);
                    PlayerPrefs.Save();
                }catch(Exception)
                {
                    webphase=0; // Failure : try again later
                    break;
                }       
                stamp=rstamp;
                datas=webdata;
                webdata="";
                webphase=0;
                parse();
                break;
            case 105:           // get image
                // A successful reply with null bytes leaves the machine waiting in this phase.
                if(webresult==1 && webbindata!=null) // not a late stamp answer: the picture itself
                {
                    webphase=106;
                }
                if(webresult<0)
                {
                    // -2 matches no id that fill compares against, so the next fill requests the
                    // picture again.
                    imageid=-2; // -2 never asked so will be asked again
                    expectedimageid=-2; // -2 wa sasked so will be accepted
                    webphase=0;// can we retry? we may loop... : restart
                }
                break;
            case 106:
                Debug.Log("Image #"+expectedimageid+" loaded");
                Destroy(showvisual.texture); // free the last picture
                showvisual.texture=new Texture2D(2, 2);
                // On a decode failure imageid is still set, so the same show is not requested
                // again until another show is selected. The picture stays hidden because fill
                // disabled it.
                if(webbindata!=null && ((Texture2D)showvisual.texture).LoadImage(webbindata))
                {
                    // Caches the bytes on that show so a later fill can decode them without
                    // downloading.
                    shows[expectedimagepos].img=webbindata;
                    imageid=expectedimageid;
                    showvisual.enabled=true;
                }
                else
                {
                    imageid=expectedimageid;
                    Destroy(showvisual.texture);
                    showvisual.texture=null;
                }
                webbindata=null;
                webphase=0;
                break;
        }    
        // The clock shows the unpadded hour with padded minutes and seconds, from CURTIME, so test
        // mode also changes the clock.
        hour.text=CURTIME.Hour.ToString()+":"+CURTIME.Minute.ToString("D2")+":"+CURTIME.Second.ToString("D2");
        hour2.text=hour.text;
        date.text=CURTIME.ToString("D",System.Globalization.CultureInfo.GetCultureInfo("fr-FR")); //"D" = "mardi 18 juin 2024"
        date2.text=date.text;
    }
    
    /// <summary>
    /// Turns both logos 0.1 degree per physics step, so the speed follows the fixed timestep, not
    /// the frame rate.
    /// </summary>
    void FixedUpdate()
    {
        logo.transform.Rotate(0,0,0.1f);
        logo2.transform.Rotate(0,0,0.1f);
    }
}
