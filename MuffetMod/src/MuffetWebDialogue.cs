/*
 * Shows a short boxed dialogue at the bottom of the screen, typed letter by letter from a bitmap
 * glyph atlas through Unity's immediate-mode GUI. A single lazily created instance, kept across
 * scene loads, serves two modes: a mood-chosen set of lines that Update types out and paces with
 * clocks, and a one-off trade reaction whose progress OnGUI derives purely from elapsed unscaled
 * time. Static entry points create the instance and start or interrupt dialogue, and a non-empty
 * trade reaction stops a running line set first. Update also ends the line set when the local
 * player is gone for 8 s, dies, or returns to the ship after a mission, while OnGUI reads the same
 * counters to draw.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MuffetMod
{
    // Small, transient Web-like dialogue UI. It shows its lines one after
    // another, then disappears on its own. It never waits for a key press
    // and does not leave a persistent gameplay UI behind.
    internal sealed class MuffetWebDialogue : MonoBehaviour
    {
	/// <summary>
	/// Each value doubles as the row index into LineSetsKorean, so the order of values and rows
	/// must match.
	/// </summary>
	internal enum Mood { Normal=0, Angry=1, HalfPaid=2, Paid=3 }
	/// <summary>
	/// One row per mood; each string fills one dialogue box, and an embedded newline moves the rest
	/// onto a second text row.
	/// </summary>
	static readonly string[][] LineSetsKorean = new string[][]{
	      new string[]{"아후후후후...","그 여자가 뭐라고 하는지\n들었어?","인간이 여기를 지나간대.","녀석은 거미를 밟아버리는걸\n좋아한대"},
	      new string[]{"아후후...","아까 그 삽,\n꽤 아팠어 자기.","한 번만 더 휘둘러 봐.","그땐 정말 거미 맛을\n보게 될 거야~"},
	      new string[]{"아후후, 다시 왔네?","선물 고마워, 자기~","하나만 더 가져오면","특별한 차를\n따라줄게~"},
	      new string[]{"아후후, 차가 다 준비됐어.","식기 전에 어서\n들고 가렴~"} };
	/// <summary>
	/// The mood is static and changes only when a new dialogue begins, so Lines stays stable while
	/// one runs; translations are cached per mood index on first use.
	/// </summary>
	static Mood currentMood=Mood.Normal; static readonly Dictionary<int,string[]> translated=new Dictionary<int,string[]>();
	/// <summary>
	/// In English mode each line goes through MuffetText.T once and the cached array is reused;
	/// otherwise the Korean row itself is returned.
	/// </summary>
	static string[] Lines { get { var lines=LineSetsKorean[(int)currentMood]; if(!MuffetText.English) return lines; if(!translated.TryGetValue((int)currentMood,out var values)){ values=new string[lines.Length]; for(int i=0;i<lines.Length;i++) values[i]=MuffetText.T(lines[i]); translated[(int)currentMood]=values; } return values; } }

	internal static void ShowTradeReaction(string sentence)
	{
	    // A null or empty sentence changes nothing, leaving any running dialogue untouched.
	    if(string.IsNullOrEmpty(sentence)) return;
	    // The reaction replaces a running line set rather than overlapping it, since OnGUI draws
	    // only one text at a time.
	    InterruptWebForTrade();
	    // The singleton lives on its own object that survives scene loads, so a reaction can
	    // appear before any line set has run.
	    if(instance==null){GameObject go=new GameObject("Muffet_Undertale_WebDialogue_UI");UnityEngine.Object.DontDestroyOnLoad(go);instance=go.AddComponent<MuffetWebDialogue>();}
	    // Resetting reactionStart restarts typing from the first letter even if an earlier
	    // reaction is still on screen.
	    instance.tradeReaction=sentence; instance.reactionStart=Time.unscaledTime;
	    MuffetPlugin.Log.LogInfo("[MuffetDialogue] TRADE_REACTION: "+sentence);
	}
	internal static void InterruptWebForTrade(){if(instance!=null&&instance.active)instance.Stop("interrupted by Muffet gift / tea pouring");}
	/// <summary>
	/// A reaction stays up for its typing time plus the hold: a 20-character sentence types in 1.3
	/// s and stays 2.1 s more, 3.4 s in total.
	/// </summary>
	string tradeReaction; const float ReactionLetterSeconds=0.065f,ReactionHoldSeconds=2.1f;
	float reactionStart=-100f;

        /// <summary>
        /// Shared by all the static entry points; OnDestroy clears it.
        /// </summary>
        static MuffetWebDialogue instance;
        /// <summary>
        /// Character-to-atlas-cell map, built once and shared.
        /// </summary>
        static Dictionary<char,int> glyphIndex;
        Texture2D atlas;

        /// <summary>
        /// One letter appears every 0.077 s; a finished non-final line shows for 0.8 s, then the
        /// box is hidden for 2.6 s before the next line; the final line shows for 3 s.
        /// </summary>
        const float LetterSeconds = 0.077f;
        const float LineShownHoldSeconds = 0.80f;
        const float LinePauseSeconds = 2.60f;
        const float FinalLineHoldSeconds = 3.00f;

        const int BoxWidthPx = 256;
        const int BorderPx = 2;
        const int PaddingPx = 9;
        const int LineHeightPx = 18;
        const int TextIndentPx = 16;      // one full 14px Korean glyph + readable gap
        const int BottomMarginPx = 22;

        bool active;
        int lineIndex;
        /// <summary>
        /// Characters of the current line already shown, newline characters included.
        /// </summary>
        int revealed;
        float letterClock;
        float pauseClock;
        bool waitingAfterLine;
        /// <summary>
        /// Set once the round leaves ship phase; after that, a return to the ship ends the
        /// dialogue.
        /// </summary>
        bool observedActiveMission;
        bool startedInShipPhase;
        /// <summary>
        /// Time of consecutive frames without a local player, reset whenever one is found.
        /// </summary>
        float playerMissingSeconds;

	internal static void BeginForLocalPlayer()
	{
	    BeginForLocalPlayer(Mood.Normal);
	}

	internal static void BeginForLocalPlayer(Mood mood)
	{
	    // When encounter cues are disallowed, no instance is created and the mood is left as it
	    // was.
	    if(!MuffetSound.EncounterCuesAllowed)
		return;
	    if(instance==null)
	    {
		GameObject go=new GameObject("Muffet_Undertale_WebDialogue_UI"); UnityEngine.Object.DontDestroyOnLoad(go); instance=go.AddComponent<MuffetWebDialogue>();
	    }
	    // A call during a running dialogue is ignored, mood included, so the current lines finish
	    // undisturbed.
	    if(!instance.active)
	    {
		currentMood=mood;
		// Begin can still do nothing if the atlas failed to load, leaving the instance inactive.
		instance.Begin();
	    }
	}

        // Dev TestRoom occasionally refreshes ship-phase state before a mission
        // actually starts. Map transitions/descents are the only real ship
        // phases, so ignore the room refreshes instead of letting them erase
        // the dialogue or its deterministic start log.
        internal static void ResetRound()
        {
            if(instance==null)
                return;
            // If StartOfRound was missing at Begin, startedInShipPhase is false, so any reset
            // stops the dialogue.
            if(instance.active && instance.startedInShipPhase && !instance.observedActiveMission)
            {
                MuffetPlugin.Log.LogInfo("[MuffetDialogue] Ignored ship-phase reset in Dev TestRoom; dialogue continues.");
                return;
            }
            instance.Stop("round reset");
        }

        void Awake()
        {
            try
            {
                // The PNG is read from Assets/Dialogue beside the plugin's own file.
                string assets=Path.Combine(Path.GetDirectoryName(MuffetPlugin.Instance.Info.Location),"Assets"); string path=Path.Combine(assets,"Dialogue","Muffet_KoreanPixelGlyphs.png");
                // Without the atlas both Begin and OnGUI bail out, so the dialogue never shows.
                if(!File.Exists(path)) { MuffetPlugin.Log.LogError("[MuffetDialogue] Korean pixel atlas missing: "+path); return; }
                // The 2x2 texture is a placeholder that LoadImage resizes to the PNG; point
                // filtering keeps the pixel glyphs sharp and clamping avoids sampling past the
                // atlas edge.
                atlas=new Texture2D(2,2,TextureFormat.RGBA32,false); if(!ImageConversion.LoadImage(atlas,File.ReadAllBytes(path))) throw new InvalidDataException("Could not decode Korean bitmap glyph PNG."); atlas.filterMode=FilterMode.Point; atlas.wrapMode=TextureWrapMode.Clamp; MuffetPlugin.Log.LogInfo("[MuffetDialogue] Korean pixel glyph atlas loaded: "+atlas.width+"x"+atlas.height);
            }
            catch(Exception e)
            {
                MuffetPlugin.Log.LogError("[MuffetDialogue] Cannot load Korean pixel font: "+e);
            }
        }

        void Begin()
        {
            // Nothing could be drawn without glyphs, so the dialogue never becomes active.
            if(atlas==null) return;
            active=true;
            lineIndex=0;
            revealed=0;
            letterClock=0f;
            pauseClock=0f;
            waitingAfterLine=false;
            playerMissingSeconds=0f;
            StartOfRound round=StartOfRound.Instance;
            // With a round present the two flags are opposites; without one both stay false, so a
            // return to the ship cannot end the dialogue until a mission is seen.
            startedInShipPhase=round!=null&&round.inShipPhase;
            observedActiveMission=round!=null&&!round.inShipPhase;
            MuffetPlugin.Log.LogInfo("[MuffetDialogue] START: mood="+currentMood+", "+Lines.Length.ToString()+" lines, shipPhase="+startedInShipPhase+", first line will type over time; dev rooms do not cancel dialogue.");
        }

        void Stop(string reason)
        {
            // Logged only for a running dialogue, so repeated resets stay quiet; the position is
            // reported one-based.
            if(active) MuffetPlugin.Log.LogInfo("[MuffetDialogue] STOP: "+reason+"; line="+(lineIndex+1).ToString()+"/"+Lines.Length+", revealed="+revealed);
            // tradeReaction is left alone, so a reaction keeps showing after a stop.
            active=false;
            waitingAfterLine=false;
            lineIndex=0;
            revealed=0;
            letterClock=0f;
            pauseClock=0f;
            playerMissingSeconds=0f;
        }

        void Update()
        {
            if(!active)
                return;

            // Capping frame time at 0.15 s keeps a long hitch from revealing a burst of letters or
            // skipping most of a pause in one frame.
            float d=Mathf.Min(Time.unscaledDeltaTime,0.15f);
            GameNetworkManager manager=GameNetworkManager.Instance;
            PlayerControllerB me=manager==null?null:manager.localPlayerController;
            if(me==null)
            {
                playerMissingSeconds+=d;
                // Shorter absences only freeze the dialogue, since the early return skips typing
                // and timers.
                if(playerMissingSeconds>=8f) Stop("local player not found for 8s");
                return;
            }
            playerMissingSeconds=0f;
            if(me.isPlayerDead) { Stop("player died"); return; }
            StartOfRound round=StartOfRound.Instance;
            // Dev TestRoom spawns controllable fake external forces while the
            // player remains in the ship. Treating those as a mission end
            // silently cancelled dialogue before any mission had ever begun.
            // Track an in-mission transition and, if one occurs in a real run,
            // allow the later return to the ship to end the web dialogue.
            if(round!=null)
            {
                if(!round.inShipPhase) observedActiveMission=true;
                else if(observedActiveMission) { Stop("returned to ship after active mission"); return; }
            }

            if(waitingAfterLine)
            {
                pauseClock+=d;
                // Every completed line disappears quickly during the pause.
                // The remaining gap deliberately shows no Muffet window at all
                // until the next line starts.
                float hold = lineIndex>=Lines.Length-1 ? FinalLineHoldSeconds : LinePauseSeconds + LineShownHoldSeconds;
                // For a non-final line hold is 0.8 + 2.6 = 3.4 s, with OnGUI hiding the box after
                // 0.8 s; this log fires only on the one frame where pauseClock crosses 0.8 s.
                if(lineIndex<Lines.Length-1 && pauseClock>=LineShownHoldSeconds && pauseClock-d<LineShownHoldSeconds)
                    MuffetPlugin.Log.LogInfo("[MuffetDialogue] GAP_HIDE: line "+(lineIndex+1)+"/4; whole box disappears for "+LinePauseSeconds+" seconds");
                // The final line ends the dialogue here instead of advancing, so lineIndex never
                // passes the last row.
                if(pauseClock>=hold)
                {
                    if(lineIndex>=Lines.Length-1)
                    {
                        Stop("COMPLETE: all 4 lines fully typed and shown");
                        return;
                    }
                    // The typing state is cleared so the next line starts empty.
                    lineIndex++;
                    pauseClock=0f;
                    letterClock=0f;
                    revealed=0;
                    waitingAfterLine=false;
                    MuffetPlugin.Log.LogInfo("[MuffetDialogue] NEXT: line "+(lineIndex+1)+"/4");
                }
            }
            else
            {
                letterClock+=d;
                // Built-up time can reveal several letters in one frame, but the loop stops at the
                // line's end so leftover time is not spent on the pause.
                while(letterClock>=LetterSeconds && !waitingAfterLine)
                {
                    letterClock-=LetterSeconds;
                    // Newlines count as letters and take a tick though nothing is drawn;
                    // "아후후후후..." has 8 characters and finishes after about 0.62 s.
                    if(revealed<Lines[lineIndex].Length)
                        revealed++;
                    // An empty line reaches this on its first tick and goes straight to the pause.
                    if(revealed>=Lines[lineIndex].Length)
                    {
                        waitingAfterLine=true;
                        pauseClock=0f;
                        MuffetPlugin.Log.LogInfo("[MuffetDialogue] LINE_COMPLETE: "+(lineIndex+1)+"/4");
                    }
                }
            }
        }

        /// <summary>
        /// Tints Unity's built-in white texture to fill a solid rectangle; GUI.color is left
        /// changed, which OnGUI restores.
        /// </summary>
        static void ColoredBox(Rect rect,Color color)
        {
            GUI.color=color;
            GUI.DrawTexture(rect,Texture2D.whiteTexture);
        }

        static void EnsureGlyphIndex()
        {
            if(glyphIndex!=null) return;
            // Printable ASCII from space to tilde, then Hangul syllables, then symbols; a
            // character's position is its cell number in the atlas.
            string order=" !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~가각간갇갈갉갊감갑값갓갔강갖갗같갚갛개객갠갤갬갭갯갰갱갸갹갼걀걋걍걔걘걜거걱건걷걸걺검겁것겄겅겆겉겊겋게겐겔겜겝겟겠겡겨격겪견겯결겸겹겻겼경곁계곈곌곕곗고곡곤곧골곪곬곯곰곱곳공곶과곽관괄괆괌괍괏광괘괜괠괩괬괭괴괵괸괼굄굅굇굉교굔굘굡굣구국군굳굴굵굶굻굼굽굿궁궂궈궉권궐궜궝궤궷귀귁귄귈귐귑귓규균귤그극근귿글긁금급긋긍긔기긱긴긷길긺김깁깃깅깆깊까깍깎깐깔깖깜깝깟깠깡깥깨깩깬깰깸깹깻깼깽꺄꺅꺌꺼꺽꺾껀껄껌껍껏껐껑께껙껜껨껫껭껴껸껼꼇꼈꼍꼐꼬꼭꼰꼲꼴꼼꼽꼿꽁꽂꽃꽈꽉꽐꽜꽝꽤꽥꽹꾀꾄꾈꾐꾑꾕꾜꾸꾹꾼꿀꿇꿈꿉꿋꿍꿎꿔꿜꿨꿩꿰꿱꿴꿸뀀뀁뀄뀌뀐뀔뀜뀝뀨끄끅끈끊끌끎끓끔끕끗끙끝끼끽낀낄낌낍낏낑나낙낚난낟날낡낢남납낫났낭낮낯낱낳내낵낸낼냄냅냇냈냉냐냑냔냘냠냥너넉넋넌널넒넓넘넙넛넜넝넣네넥넨넬넴넵넷넸넹녀녁년녈념녑녔녕녘녜녠노녹논놀놂놈놉놋농높놓놔놘놜놨뇌뇐뇔뇜뇝뇟뇨뇩뇬뇰뇹뇻뇽누눅눈눋눌눔눕눗눙눠눴눼뉘뉜뉠뉨뉩뉴뉵뉼늄늅늉느늑는늘늙늚늠늡늣능늦늪늬늰늴니닉닌닐닒님닙닛닝닢다닥닦단닫달닭닮닯닳담답닷닸당닺닻닿대댁댄댈댐댑댓댔댕댜더덕덖던덛덜덞덟덤덥덧덩덫덮데덱덴델뎀뎁뎃뎄뎅뎌뎐뎔뎠뎡뎨뎬도독돈돋돌돎돐돔돕돗동돛돝돠돤돨돼됐되된될됨됩됫됴두둑둔둘둠둡둣둥둬뒀뒈뒝뒤뒨뒬뒵뒷뒹듀듄듈듐듕드득든듣들듦듬듭듯등듸디딕딘딛딜딤딥딧딨딩딪따딱딴딸땀땁땃땄땅땋때땍땐땔땜땝땟땠땡떠떡떤떨떪떫떰떱떳떴떵떻떼떽뗀뗄뗌뗍뗏뗐뗑뗘뗬또똑똔똘똥똬똴뙈뙤뙨뚜뚝뚠뚤뚫뚬뚱뛔뛰뛴뛸뜀뜁뜅뜨뜩뜬뜯뜰뜸뜹뜻띄띈띌띔띕띠띤띨띰띱띳띵라락란랄람랍랏랐랑랒랖랗래랙랜랠램랩랫랬랭랴략랸럇량러럭런럴럼럽럿렀렁렇레렉렌렐렘렙렛렝려력련렬렴렵렷렸령례롄롑롓로록론롤롬롭롯롱롸롼뢍뢨뢰뢴뢸룀룁룃룅료룐룔룝룟룡루룩룬룰룸룹룻룽뤄뤘뤠뤼뤽륀륄륌륏륑류륙륜률륨륩륫륭르륵른를름릅릇릉릊릍릎리릭린릴림립릿링마막만많맏말맑맒맘맙맛망맞맡맣매맥맨맬맴맵맷맸맹맺먀먁먈먕머먹먼멀멂멈멉멋멍멎멓메멕멘멜멤멥멧멨멩며멱면멸몃몄명몇몌모목몫몬몰몲몸몹못몽뫄뫈뫘뫙뫼묀묄묍묏묑묘묜묠묩묫무묵묶문묻물묽묾뭄뭅뭇뭉뭍뭏뭐뭔뭘뭡뭣뭬뮈뮌뮐뮤뮨뮬뮴뮷므믄믈믐믓미믹민믿밀밂밈밉밋밌밍및밑바박밖밗반받발밝밞밟밤밥밧방밭배백밴밸뱀뱁뱃뱄뱅뱉뱌뱍뱐뱝버벅번벋벌벎범법벗벙벚베벡벤벧벨벰벱벳벴벵벼벽변별볍볏볐병볕볘볜보복볶본볼봄봅봇봉봐봔봤봬뵀뵈뵉뵌뵐뵘뵙뵤뵨부북분붇불붉붊붐붑붓붕붙붚붜붤붰붸뷔뷕뷘뷜뷩뷰뷴뷸븀븃븅브븍븐블븜븝븟비빅빈빌빎빔빕빗빙빚빛빠빡빤빨빪빰빱빳빴빵빻빼빽뺀뺄뺌뺍뺏뺐뺑뺘뺙뺨뻐뻑뻔뻗뻘뻠뻣뻤뻥뻬뼁뼈뼉뼘뼙뼛뼜뼝뽀뽁뽄뽈뽐뽑뽕뾔뾰뿅뿌뿍뿐뿔뿜뿟뿡쀼쁑쁘쁜쁠쁨쁩삐삑삔삘삠삡삣삥사삭삯산삳살삵삶삼삽삿샀상샅새색샌샐샘샙샛샜생샤샥샨샬샴샵샷샹섀섄섈섐섕서석섞섟선섣설섦섧섬섭섯섰성섶세섹센셀셈셉셋셌셍셔셕션셜셤셥셧셨셩셰셴셸솅소속솎손솔솖솜솝솟송솥솨솩솬솰솽쇄쇈쇌쇔쇗쇘쇠쇤쇨쇰쇱쇳쇼쇽숀숄숌숍숏숑수숙순숟술숨숩숫숭숯숱숲숴쉈쉐쉑쉔쉘쉠쉥쉬쉭쉰쉴쉼쉽쉿슁슈슉슐슘슛슝스슥슨슬슭슴습슷승시식신싣실싫심십싯싱싶싸싹싻싼쌀쌈쌉쌌쌍쌓쌔쌕쌘쌜쌤쌥쌨쌩썅써썩썬썰썲썸썹썼썽쎄쎈쎌쏀쏘쏙쏜쏟쏠쏢쏨쏩쏭쏴쏵쏸쐈쐐쐤쐬쐰쐴쐼쐽쑈쑤쑥쑨쑬쑴쑵쑹쒀쒔쒜쒸쒼쓩쓰쓱쓴쓸쓺쓿씀씁씌씐씔씜씨씩씬씰씸씹씻씽아악안앉않알앍앎앓암압앗았앙앝앞애액앤앨앰앱앳앴앵야약얀얄얇얌얍얏양얕얗얘얜얠얩어억언얹얻얼얽얾엄업없엇었엉엊엌엎에엑엔엘엠엡엣엥여역엮연열엶엷염엽엾엿였영옅옆옇예옌옐옘옙옛옜오옥온올옭옮옰옳옴옵옷옹옻와왁완왈왐왑왓왔왕왜왝왠왬왯왱외왹왼욀욈욉욋욍요욕욘욜욤욥욧용우욱운울욹욺움웁웃웅워웍원월웜웝웠웡웨웩웬웰웸웹웽위윅윈윌윔윕윗윙유육윤율윰윱윳융윷으윽은을읊음읍읏응읒읓읔읕읖읗의읜읠읨읫이익인일읽읾잃임입잇있잉잊잎자작잔잖잗잘잚잠잡잣잤장잦재잭잰잴잼잽잿쟀쟁쟈쟉쟌쟎쟐쟘쟝쟤쟨쟬저적전절젊점접젓정젖제젝젠젤젬젭젯젱져젼졀졈졉졌졍졔조족존졸졺좀좁좃종좆좇좋좌좍좔좝좟좡좨좼좽죄죈죌죔죕죗죙죠죡죤죵주죽준줄줅줆줌줍줏중줘줬줴쥐쥑쥔쥘쥠쥡쥣쥬쥰쥴쥼즈즉즌즐즘즙즛증지직진짇질짊짐집짓징짖짙짚짜짝짠짢짤짧짬짭짯짰짱째짹짼쨀쨈쨉쨋쨌쨍쨔쨘쨩쩌쩍쩐쩔쩜쩝쩟쩠쩡쩨쩽쪄쪘쪼쪽쫀쫄쫌쫍쫏쫑쫓쫘쫙쫠쫬쫴쬈쬐쬔쬘쬠쬡쭁쭈쭉쭌쭐쭘쭙쭝쭤쭸쭹쮜쮸쯔쯤쯧쯩찌찍찐찔찜찝찡찢찧차착찬찮찰참찹찻찼창찾채책챈챌챔챕챗챘챙챠챤챦챨챰챵처척천철첨첩첫첬청체첵첸첼쳄쳅쳇쳉쳐쳔쳤쳬쳰촁초촉촌촐촘촙촛총촤촨촬촹최쵠쵤쵬쵭쵯쵱쵸춈추축춘출춤춥춧충춰췄췌췐취췬췰췸췹췻췽츄츈츌츔츙츠측츤츨츰츱츳층치칙친칟칠칡침칩칫칭카칵칸칼캄캅캇캉캐캑캔캘캠캡캣캤캥캬캭컁커컥컨컫컬컴컵컷컸컹케켁켄켈켐켑켓켕켜켠켤켬켭켯켰켱켸코콕콘콜콤콥콧콩콰콱콴콸쾀쾅쾌쾡쾨쾰쿄쿠쿡쿤쿨쿰쿱쿳쿵쿼퀀퀄퀑퀘퀭퀴퀵퀸퀼큄큅큇큉큐큔큘큠크큭큰클큼큽킁키킥킨킬킴킵킷킹타탁탄탈탉탐탑탓탔탕태택탠탤탬탭탯탰탱탸턍터턱턴털턺텀텁텃텄텅테텍텐텔템텝텟텡텨텬텼톄톈토톡톤톨톰톱톳통톺톼퇀퇘퇴퇸툇툉툐투툭툰툴툼툽툿퉁퉈퉜퉤튀튁튄튈튐튑튕튜튠튤튬튱트특튼튿틀틂틈틉틋틔틘틜틤틥티틱틴틸팀팁팃팅파팍팎판팔팖팜팝팟팠팡팥패팩팬팰팸팹팻팼팽퍄퍅퍼퍽펀펄펌펍펏펐펑페펙펜펠펨펩펫펭펴편펼폄폅폈평폐폘폡폣포폭폰폴폼폽폿퐁퐈퐝푀푄표푠푤푭푯푸푹푼푿풀풂품풉풋풍풔풩퓌퓐퓔퓜퓟퓨퓬퓰퓸퓻퓽프픈플픔픕픗피픽핀필핌핍핏핑하학한할핥함합핫항해핵핸핼햄햅햇했행햐향허헉헌헐헒험헙헛헝헤헥헨헬헴헵헷헹혀혁현혈혐협혓혔형혜혠혤혭호혹혼홀홅홈홉홋홍홑화확환활홧황홰홱홴횃횅회획횐횔횝횟횡효횬횰횹횻후훅훈훌훑훔훗훙훠훤훨훰훵훼훽휀휄휑휘휙휜휠휨휩휫휭휴휵휸휼흄흇흉흐흑흔흖흗흘흙흠흡흣흥흩희흰흴흼흽힁히힉힌힐힘힙힛힝…·~♥♡★☆「」『』‘’“”";
            // A character listed twice keeps its last position, so '~' maps to its cell among the
            // trailing symbols.
            glyphIndex=new Dictionary<char,int>(order.Length); for(int i=0;i<order.Length;i++) glyphIndex[order[i]]=i;
        }

        // Advances in pixels, stored as letters offset from 'A'.
        const string AsciiAdvances="FEEIIKIEEEGIEGEGIGIIIIIIIIEEFGFGKIIJIHHJIEHIHKIJIJIIIJIKIIHEGEGIEHIHIIGIHEGHEKHIIIGHGIIKIIHFEFI";
        const string SymbolGlyphs="…·~♥♡★☆「」『』‘’“”";
        /// <summary>
        /// One advance per character of SymbolGlyphs, in the same order.
        /// </summary>
        const string SymbolAdvances="MEIMMMMFFGGEEGG";

        static int Advance(char ch)
        {
            EnsureGlyphIndex();
            // Characters absent from the atlas still advance 12 px, leaving a gap, since DrawGlyph
            // draws nothing for them.
            if(!glyphIndex.TryGetValue(ch,out int i)) return 12;
            // The first 95 cells are ASCII, read by cell index: a space is 'F' - 'A' = 5 px and
            // 'A' is 8 px.
            if(i<AsciiAdvances.Length) return AsciiAdvances[i]-'A';
            int symbol=SymbolGlyphs.IndexOf(ch);
            // Hangul syllables fall through to the fixed 12 px; '…' gets 'M' - 'A' = 12.
            return symbol<0 ? 12 : SymbolAdvances[symbol]-'A';
        }

        void DrawGlyph(char ch,int x,int y,int p)
        {
            EnsureGlyphIndex();
            if(!glyphIndex.TryGetValue(ch,out int i)) return;
            // The atlas is a grid of 64 columns of 14x16-pixel cells filled from the top left;
            // cell 100 is column 36, row 1.
            int col=i%64,row=i/64; float aw=atlas.width,ah=atlas.height;
            // UV origin is the texture's bottom left, so rows are flipped: row 1 starts at v = 1 -
            // 32/height.
            Rect uv=new Rect(col*14f/aw,1f-((row+1)*16f)/ah,14f/aw,16f/ah);
            int d=p;
            // The glyph is shifted up and left by one scaled pixel and drawn alpha blended.
            GUI.DrawTextureWithTexCoords(new Rect(x-d,y-d,14*p,16*p),atlas,uv,true);
        }

        void OnGUI()
        {
	    // A reaction counts as showing until its typing time plus the hold has passed, and is
	    // drawn in place of the line set.
	    bool showingTradeReaction=!string.IsNullOrEmpty(tradeReaction)&&Time.unscaledTime-reactionStart<(tradeReaction.Length*ReactionLetterSeconds)+ReactionHoldSeconds;
            if(!active&&!showingTradeReaction) return;
            if(atlas==null) return;
            // OnGUI also runs for layout and input events; drawing only on Repaint draws each
            // frame once.
            if(Event.current.type!=EventType.Repaint) return;
	    // During the gap after a non-final line the whole box is hidden, not just its text.
	    if(!showingTradeReaction&&waitingAfterLine&&lineIndex<Lines.Length-1&&pauseClock>=LineShownHoldSeconds) return;

            Color oldColor=GUI.color;
            int oldDepth=GUI.depth;
            try
            {
                // A lower depth draws in front of other OnGUI scripts.
                GUI.depth=-2000;
                // Whole-pixel scale from a 360-row base: 1080 rows gives 3, then it drops until
                // the 256-pixel box fits with 8 pixels each side.
                int pixelScale=Mathf.Max(1,Mathf.RoundToInt(Screen.height/360f));
                while(pixelScale>1 && BoxWidthPx*pixelScale>Screen.width-16) pixelScale--;
                // The box always has room for at least two text rows; each newline adds one.
                string currentText=showingTradeReaction?tradeReaction:Lines[lineIndex]; int reactionLines=1; foreach(char ch in currentText) if(ch=='\n') reactionLines++; reactionLines=Mathf.Max(2,reactionLines);
                int logicalWidth=BoxWidthPx;
                // At 1920x1080 with two rows: scale 3, a 768x156 box at left 576 and top 1080 -
                // 156 - 66 = 858.
                int logicalHeight=34+LineHeightPx*(reactionLines-1);
                int width=logicalWidth*pixelScale;
                int height=logicalHeight*pixelScale;
                int left=(Screen.width-width)/2;
                int top=Screen.height-height-BottomMarginPx*pixelScale;

                // White box under a black fill inset 2 scaled pixels leaves the border.
                ColoredBox(new Rect(left,top,width,height),Color.white);
                ColoredBox(new Rect(
                    left+2*pixelScale,
                    top+2*pixelScale,
                    width-4*pixelScale,
                    height-4*pixelScale),Color.black);

                GUI.color=Color.white;
                int textLeft=left+11*pixelScale;
                int textTop=top+11*pixelScale; DrawGlyph('*',textLeft,textTop,pixelScale);
int startX=textLeft+16*pixelScale, x=startX, y=textTop;
                // Reaction progress comes from elapsed time clamped to the text length; the line
                // set uses revealed from Update.
                int count=showingTradeReaction?Mathf.Clamp(Mathf.FloorToInt((Time.unscaledTime-reactionStart)/ReactionLetterSeconds),0,currentText.Length):revealed;
                for(int i=0;i<count && i<currentText.Length;i++)
                {
                    char ch=currentText[i];
                    // A newline returns to the first letter's column, not under the asterisk.
                    if(ch=='\n') { x=startX; y+=LineHeightPx*pixelScale; continue; }
                    DrawGlyph(ch,x,y,pixelScale); x+=Advance(ch)*pixelScale;
                }
            }
            finally
            {
                // Restoring keeps the tint and depth from leaking into GUI code drawn afterwards.
                GUI.color=oldColor;
                GUI.depth=oldDepth;
            }
        }

        void OnDestroy()
        {
            // The atlas was created at runtime and is not released automatically with this object.
            if(atlas!=null) UnityEngine.Object.Destroy(atlas);
            // Only the current singleton clears the reference, so the next entry point builds a
            // fresh instance.
            if(instance==this) instance=null;
        }
    }
}
