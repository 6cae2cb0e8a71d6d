/*
 * Shows a short-lived tea result panel in the top-right corner, drawn by hand from a bitmap font
 * atlas rather than Unity's text rendering. Show lazily creates one persistent instance and
 * records the message, its good or bad tint and the start time. OnGUI then redraws the panel on
 * each repaint until 5.5 unscaled seconds have passed, fading during the last half second. Awake
 * loads the atlas and builds the character-to-cell index that Advance, Wrap and DrawGlyph share;
 * if loading fails the atlas stays null and OnGUI draws nothing. Sizes are kept in unscaled atlas
 * pixels and multiplied by one whole-number scale per frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace MuffetMod;

/// <summary>Large, self-owned bitmap warning for tea results.</summary>
internal sealed class MuffetTeaEffectToast : MonoBehaviour
{
    /// <summary>
    /// Box width in unscaled pixels; with PadPx on each side it leaves the 170px text width passed
    /// to Wrap (184 - 2 × 7 = 170).
    /// </summary>
    private const int BoxWidthPx = 184;
    private const int PadPx = 7;
    private const int LineHeightPx = 15;
    private const int TopMarginPx = 40;
    private const int RightMarginPx = 8;

    /// <summary>
    /// A character's position in this string is both its cell number in the atlas (64 cells per
    /// row, see DrawGlyph) and its index into the advance tables; if a character occurs more than
    /// once, the index keeps the later position.
    /// </summary>
    private const string Glyphs = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~가각간갇갈갉갊감갑값갓갔강갖갗같갚갛개객갠갤갬갭갯갰갱갸갹갼걀걋걍걔걘걜거걱건걷걸걺검겁것겄겅겆겉겊겋게겐겔겜겝겟겠겡겨격겪견겯결겸겹겻겼경곁계곈곌곕곗고곡곤곧골곪곬곯곰곱곳공곶과곽관괄괆괌괍괏광괘괜괠괩괬괭괴괵괸괼굄굅굇굉교굔굘굡굣구국군굳굴굵굶굻굼굽굿궁궂궈궉권궐궜궝궤궷귀귁귄귈귐귑귓규균귤그극근귿글긁금급긋긍긔기긱긴긷길긺김깁깃깅깆깊까깍깎깐깔깖깜깝깟깠깡깥깨깩깬깰깸깹깻깼깽꺄꺅꺌꺼꺽꺾껀껄껌껍껏껐껑께껙껜껨껫껭껴껸껼꼇꼈꼍꼐꼬꼭꼰꼲꼴꼼꼽꼿꽁꽂꽃꽈꽉꽐꽜꽝꽤꽥꽹꾀꾄꾈꾐꾑꾕꾜꾸꾹꾼꿀꿇꿈꿉꿋꿍꿎꿔꿜꿨꿩꿰꿱꿴꿸뀀뀁뀄뀌뀐뀔뀜뀝뀨끄끅끈끊끌끎끓끔끕끗끙끝끼끽낀낄낌낍낏낑나낙낚난낟날낡낢남납낫났낭낮낯낱낳내낵낸낼냄냅냇냈냉냐냑냔냘냠냥너넉넋넌널넒넓넘넙넛넜넝넣네넥넨넬넴넵넷넸넹녀녁년녈념녑녔녕녘녜녠노녹논놀놂놈놉놋농높놓놔놘놜놨뇌뇐뇔뇜뇝뇟뇨뇩뇬뇰뇹뇻뇽누눅눈눋눌눔눕눗눙눠눴눼뉘뉜뉠뉨뉩뉴뉵뉼늄늅늉느늑는늘늙늚늠늡늣능늦늪늬늰늴니닉닌닐닒님닙닛닝닢다닥닦단닫달닭닮닯닳담답닷닸당닺닻닿대댁댄댈댐댑댓댔댕댜더덕덖던덛덜덞덟덤덥덧덩덫덮데덱덴델뎀뎁뎃뎄뎅뎌뎐뎔뎠뎡뎨뎬도독돈돋돌돎돐돔돕돗동돛돝돠돤돨돼됐되된될됨됩됫됴두둑둔둘둠둡둣둥둬뒀뒈뒝뒤뒨뒬뒵뒷뒹듀듄듈듐듕드득든듣들듦듬듭듯등듸디딕딘딛딜딤딥딧딨딩딪따딱딴딸땀땁땃땄땅땋때땍땐땔땜땝땟땠땡떠떡떤떨떪떫떰떱떳떴떵떻떼떽뗀뗄뗌뗍뗏뗐뗑뗘뗬또똑똔똘똥똬똴뙈뙤뙨뚜뚝뚠뚤뚫뚬뚱뛔뛰뛴뛸뜀뜁뜅뜨뜩뜬뜯뜰뜸뜹뜻띄띈띌띔띕띠띤띨띰띱띳띵라락란랄람랍랏랐랑랒랖랗래랙랜랠램랩랫랬랭랴략랸럇량러럭런럴럼럽럿렀렁렇레렉렌렐렘렙렛렝려력련렬렴렵렷렸령례롄롑롓로록론롤롬롭롯롱롸롼뢍뢨뢰뢴뢸룀룁룃룅료룐룔룝룟룡루룩룬룰룸룹룻룽뤄뤘뤠뤼뤽륀륄륌륏륑류륙륜률륨륩륫륭르륵른를름릅릇릉릊릍릎리릭린릴림립릿링마막만많맏말맑맒맘맙맛망맞맡맣매맥맨맬맴맵맷맸맹맺먀먁먈먕머먹먼멀멂멈멉멋멍멎멓메멕멘멜멤멥멧멨멩며멱면멸몃몄명몇몌모목몫몬몰몲몸몹못몽뫄뫈뫘뫙뫼묀묄묍묏묑묘묜묠묩묫무묵묶문묻물묽묾뭄뭅뭇뭉뭍뭏뭐뭔뭘뭡뭣뭬뮈뮌뮐뮤뮨뮬뮴뮷므믄믈믐믓미믹민믿밀밂밈밉밋밌밍및밑바박밖밗반받발밝밞밟밤밥밧방밭배백밴밸뱀뱁뱃뱄뱅뱉뱌뱍뱐뱝버벅번벋벌벎범법벗벙벚베벡벤벧벨벰벱벳벴벵벼벽변별볍볏볐병볕볘볜보복볶본볼봄봅봇봉봐봔봤봬뵀뵈뵉뵌뵐뵘뵙뵤뵨부북분붇불붉붊붐붑붓붕붙붚붜붤붰붸뷔뷕뷘뷜뷩뷰뷴뷸븀븃븅브븍븐블븜븝븟비빅빈빌빎빔빕빗빙빚빛빠빡빤빨빪빰빱빳빴빵빻빼빽뺀뺄뺌뺍뺏뺐뺑뺘뺙뺨뻐뻑뻔뻗뻘뻠뻣뻤뻥뻬뼁뼈뼉뼘뼙뼛뼜뼝뽀뽁뽄뽈뽐뽑뽕뾔뾰뿅뿌뿍뿐뿔뿜뿟뿡쀼쁑쁘쁜쁠쁨쁩삐삑삔삘삠삡삣삥사삭삯산삳살삵삶삼삽삿샀상샅새색샌샐샘샙샛샜생샤샥샨샬샴샵샷샹섀섄섈섐섕서석섞섟선섣설섦섧섬섭섯섰성섶세섹센셀셈셉셋셌셍셔셕션셜셤셥셧셨셩셰셴셸솅소속솎손솔솖솜솝솟송솥솨솩솬솰솽쇄쇈쇌쇔쇗쇘쇠쇤쇨쇰쇱쇳쇼쇽숀숄숌숍숏숑수숙순숟술숨숩숫숭숯숱숲숴쉈쉐쉑쉔쉘쉠쉥쉬쉭쉰쉴쉼쉽쉿슁슈슉슐슘슛슝스슥슨슬슭슴습슷승시식신싣실싫심십싯싱싶싸싹싻싼쌀쌈쌉쌌쌍쌓쌔쌕쌘쌜쌤쌥쌨쌩썅써썩썬썰썲썸썹썼썽쎄쎈쎌쏀쏘쏙쏜쏟쏠쏢쏨쏩쏭쏴쏵쏸쐈쐐쐤쐬쐰쐴쐼쐽쑈쑤쑥쑨쑬쑴쑵쑹쒀쒔쒜쒸쒼쓩쓰쓱쓴쓸쓺쓿씀씁씌씐씔씜씨씩씬씰씸씹씻씽아악안앉않알앍앎앓암압앗았앙앝앞애액앤앨앰앱앳앴앵야약얀얄얇얌얍얏양얕얗얘얜얠얩어억언얹얻얼얽얾엄업없엇었엉엊엌엎에엑엔엘엠엡엣엥여역엮연열엶엷염엽엾엿였영옅옆옇예옌옐옘옙옛옜오옥온올옭옮옰옳옴옵옷옹옻와왁완왈왐왑왓왔왕왜왝왠왬왯왱외왹왼욀욈욉욋욍요욕욘욜욤욥욧용우욱운울욹욺움웁웃웅워웍원월웜웝웠웡웨웩웬웰웸웹웽위윅윈윌윔윕윗윙유육윤율윰윱윳융윷으윽은을읊음읍읏응읒읓읔읕읖읗의읜읠읨읫이익인일읽읾잃임입잇있잉잊잎자작잔잖잗잘잚잠잡잣잤장잦재잭잰잴잼잽잿쟀쟁쟈쟉쟌쟎쟐쟘쟝쟤쟨쟬저적전절젊점접젓정젖제젝젠젤젬젭젯젱져젼졀졈졉졌졍졔조족존졸졺좀좁좃종좆좇좋좌좍좔좝좟좡좨좼좽죄죈죌죔죕죗죙죠죡죤죵주죽준줄줅줆줌줍줏중줘줬줴쥐쥑쥔쥘쥠쥡쥣쥬쥰쥴쥼즈즉즌즐즘즙즛증지직진짇질짊짐집짓징짖짙짚짜짝짠짢짤짧짬짭짯짰짱째짹짼쨀쨈쨉쨋쨌쨍쨔쨘쨩쩌쩍쩐쩔쩜쩝쩟쩠쩡쩨쩽쪄쪘쪼쪽쫀쫄쫌쫍쫏쫑쫓쫘쫙쫠쫬쫴쬈쬐쬔쬘쬠쬡쭁쭈쭉쭌쭐쭘쭙쭝쭤쭸쭹쮜쮸쯔쯤쯧쯩찌찍찐찔찜찝찡찢찧차착찬찮찰참찹찻찼창찾채책챈챌챔챕챗챘챙챠챤챦챨챰챵처척천철첨첩첫첬청체첵첸첼쳄쳅쳇쳉쳐쳔쳤쳬쳰촁초촉촌촐촘촙촛총촤촨촬촹최쵠쵤쵬쵭쵯쵱쵸춈추축춘출춤춥춧충춰췄췌췐취췬췰췸췹췻췽츄츈츌츔츙츠측츤츨츰츱츳층치칙친칟칠칡침칩칫칭카칵칸칼캄캅캇캉캐캑캔캘캠캡캣캤캥캬캭컁커컥컨컫컬컴컵컷컸컹케켁켄켈켐켑켓켕켜켠켤켬켭켯켰켱켸코콕콘콜콤콥콧콩콰콱콴콸쾀쾅쾌쾡쾨쾰쿄쿠쿡쿤쿨쿰쿱쿳쿵쿼퀀퀄퀑퀘퀭퀴퀵퀸퀼큄큅큇큉큐큔큘큠크큭큰클큼큽킁키킥킨킬킴킵킷킹타탁탄탈탉탐탑탓탔탕태택탠탤탬탭탯탰탱탸턍터턱턴털턺텀텁텃텄텅테텍텐텔템텝텟텡텨텬텼톄톈토톡톤톨톰톱톳통톺톼퇀퇘퇴퇸툇툉툐투툭툰툴툼툽툿퉁퉈퉜퉤튀튁튄튈튐튑튕튜튠튤튬튱트특튼튿틀틂틈틉틋틔틘틜틤틥티틱틴틸팀팁팃팅파팍팎판팔팖팜팝팟팠팡팥패팩팬팰팸팹팻팼팽퍄퍅퍼퍽펀펄펌펍펏펐펑페펙펜펠펨펩펫펭펴편펼폄폅폈평폐폘폡폣포폭폰폴폼폽폿퐁퐈퐝푀푄표푠푤푭푯푸푹푼푿풀풂품풉풋풍풔풩퓌퓐퓔퓜퓟퓨퓬퓰퓸퓻퓽프픈플픔픕픗피픽핀필핌핍핏핑하학한할핥함합핫항해핵핸핼햄햅햇했행햐향허헉헌헐헒험헙헛헝헤헥헨헬헴헵헷헹혀혁현혈혐협혓혔형혜혠혤혭호혹혼홀홅홈홉홋홍홑화확환활홧황홰홱홴횃횅회획횐횔횝횟횡효횬횰횹횻후훅훈훌훑훔훗훙훠훤훨훰훵훼훽휀휄휑휘휙휜휠휨휩휫휭휴휵휸휼흄흇흉흐흑흔흖흗흘흙흠흡흣흥흩희흰흴흼흽힁히힉힌힐힘힙힛힝…·~♥♡★☆「」『』‘’“”";

    // Advance widths, encoded as (width + 65): the printable ASCII block, then the trailing symbols.
    // Every glyph between them advances 12px.
    private const string AsciiAdvances = "FEEIIKIEEEGIEGEGIGIIIIIIIIEEFGFGKIIJIHHJIEHIHKIJIJIIIJIKIIHEGEGIEHIHIIGIHEGHEKHIIIGHGIIKIIHFEFI";
    /// <summary>
    /// Aligned with the end of Glyphs, so entry k belongs to position Glyphs.Length -
    /// SymbolAdvances.Length + k.
    /// </summary>
    private const string SymbolAdvances = "MEIMMMMFFGGEEGG";

    /// <summary>
    /// Single shared toast; OnDestroy clears it so the next Show builds a new one.
    /// </summary>
    private static MuffetTeaEffectToast instance;
    /// <summary>
    /// Starts far in the past so the age check in OnGUI keeps the panel hidden until Show is first
    /// called.
    /// </summary>
    private float shownAt = -100f;
    private const float VisibleSeconds = 5.5f;
    private Texture2D atlas;
    private Dictionary<char, int> index;
    private string message;
    private bool boon;

    internal static void Show(string description, bool good)
    {
        if (instance == null)
        {
            var go = new GameObject("Muffet_Tea_Effect_PixelToast");
            // Keeps the toast and its loaded atlas alive across scene loads, so a result shown
            // just before a load still runs its full time.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<MuffetTeaEffectToast>();
        }

        // Calling Show while a toast is visible replaces the text and restarts the timer instead
        // of queuing a second toast.
        instance.message = description;
        instance.boon = good;
        // Unscaled time keeps the lifetime and fade running even when the game's time scale is
        // changed or zero.
        instance.shownAt = Time.unscaledTime;
        MuffetPlugin.Log.LogInfo($"[MuffetTea76] Effect toast: {description}");
    }

    private void Awake()
    {
        try
        {
            var pluginDir = Path.GetDirectoryName(MuffetPlugin.Instance.Info.Location);
            var path = Path.Combine(Path.Combine(pluginDir, "Assets"), "Dialogue", "Muffet_KoreanPixelGlyphs.png");
            // A 2x2 placeholder; LoadImage resizes it to the PNG's own dimensions.
            atlas = new Texture2D(2, 2, TextureFormat.ARGB32, false);
            if (!ImageConversion.LoadImage(atlas, File.ReadAllBytes(path)))
                throw new InvalidDataException("Invalid pixel font atlas");
            // Point filtering keeps glyph pixels sharp under whole-number scaling, and clamping
            // stops samples wrapping to the opposite edge of the atlas.
            atlas.filterMode = FilterMode.Point;
            atlas.wrapMode = TextureWrapMode.Clamp;
            index = new Dictionary<char, int>(Glyphs.Length);
            for (var i = 0; i < Glyphs.Length; i++)
                index[Glyphs[i]] = i;
        }
        catch (Exception ex)
        {
            MuffetPlugin.Log.LogError($"[MuffetTea76] Pixel font failed: {ex}");
            // Without its glyphs the toast stays hidden rather than showing an empty box.
            if (atlas != null)
                Destroy(atlas);
            atlas = null;
        }
    }

    /// <summary>
    /// Returns the horizontal advance in unscaled pixels. Characters missing from the index, or
    /// every character when the font failed to load, count as 12px; a stored table character with
    /// code 70 would give 70 - 65 = 5.
    /// </summary>
    private int Advance(char c)
    {
        if (index == null || !index.TryGetValue(c, out var i))
            return 12;
        if (i < AsciiAdvances.Length)
            return AsciiAdvances[i] - 65;
        // Maps a position beyond the ASCII table onto SymbolAdvances; a negative result means a
        // glyph from the middle block, which uses 12.
        var symbol = i - (Glyphs.Length - SymbolAdvances.Length);
        return symbol >= 0 ? SymbolAdvances[symbol] - 65 : 12;
    }

    private int Measure(string s)
    {
        int w = 0;
        foreach (var c in s)
            w += Advance(c);

        return w;
    }

    /// <summary>
    /// Greedy word wrap: each '\n' starts a new line, then words are joined by single spaces until
    /// adding the next one would exceed maxWidth. A word wider than maxWidth stays whole on its own
    /// line, and an empty paragraph yields an empty line.
    /// </summary>
    private List<string> Wrap(string text, int maxWidth)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Split('\n'))
        {
            var line = "";
            foreach (var piece in paragraph.Split(' '))
            {
                var candidate = line.Length == 0 ? piece : line + " " + piece;
                // Because of the line.Length check, the first word on a line is always accepted,
                // so an over-wide word is placed instead of being pushed forward forever.
                if (line.Length > 0 && Measure(candidate) > maxWidth)
                {
                    lines.Add(line);
                    line = piece;
                }
                else
                    line = candidate;
            }

            lines.Add(line);
        }

        return lines;
    }

    /// <summary>
    /// Characters without a cell draw nothing, but Print still advances past them.
    /// </summary>
    private void DrawGlyph(char c, int x, int y, int p, Color tint)
    {
        if (index == null || !index.TryGetValue(c, out var i))
            return;
        // Cells are 14×16 px in a 64-column grid, so position 130 is column 2 of row 2.
        var col = i % 64;
        var row = i / 64;
        var w = (float)atlas.width;
        var h = (float)atlas.height;
        // GUI texture coordinates count up from the bottom, so row 0 sits at the top of the image:
        // row 2 in a 128px-tall atlas gives v = 1 - 3 × 16 / 128 = 0.625.
        var uv = new Rect(col * 14 / w, 1f - (row + 1) * 16 / h, 14f / w, 16f / h);
        var scale = p;
        GUI.color = tint;
        // The cell is drawn one scaled pixel up and left of the pen position, at 14×16 times p.
        GUI.DrawTextureWithTexCoords(new Rect(x - scale, y - scale, 14 * p, 16 * p), atlas, uv, true);
    }

    private void Print(string s, int x, int y, int p, Color tint)
    {
        foreach (var c in s)
        {
            DrawGlyph(c, x, y, p, tint);
            x += Advance(c) * p;
        }
    }

    private static void Box(int x, int y, int w, int h, Color c)
    {
        GUI.color = c;
        GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture);
    }

    private void OnGUI()
    {
        if (atlas == null || string.IsNullOrEmpty(message))
            return;
        // Layout and input events are skipped so the panel is drawn once per frame.
        if (Event.current.type != EventType.Repaint)
            return;
        var age = Time.unscaledTime - shownAt;
        if (age < 0f || age > VisibleSeconds)
            return;
        // Opacity stays full until age 5.0, then falls linearly to zero at 5.5; at age 5.25 it is
        // 0.5.
        var fade = Mathf.Clamp01((VisibleSeconds - age) * 2f);
        var oldColor = GUI.color;
        try
        {
            // The whole pixel box draws at one fixed depth.
            GUI.depth = -2500;

            // Glyphs scale in whole multiples, capped so the box stays within half the screen width.
            var s = Mathf.Max(1, Mathf.RoundToInt(Screen.height / 360f));
            // A 1080px-high screen gives s = 3; at 1920 wide the box is 552 ≤ 960 so s stays 3,
            // but at 1024 wide 552 > 512 and s drops to 2.
            while (s > 1 && BoxWidthPx * s > Screen.width / 2)
                s--;

            // 170 is the box width minus padding on both sides, measured in the same unscaled
            // units as Advance.
            var lines = Wrap(message, 170);
            const int headerH = 24; // header block ends directly above the effect line
            // Header 24, a 4px gap, 12 for the first text line and 15 for each further line: two
            // lines give 24 + 4 + 12 + 15 = 55, and the box height is (55 + 7) × s.
            var contentH = headerH + 4 + 12 + LineHeightPx * (lines.Count - 1);
            var h = (contentH + PadPx) * s;
            var boxW = BoxWidthPx * s;
            var x = Screen.width - boxW - RightMarginPx * s;
            var y = TopMarginPx * s;
            // Drawn as a shadow offset one step right and two down, then the body over it, then a
            // translucent header strip; each later box covers the earlier ones.
            Box(x + s, y + 2 * s, boxW, h, new Color(0.14f, 0.095f, 0.04f, fade));
            Box(x, y, boxW, h, new Color(0.93f, 0.72f, 0.35f, fade));
            Box(x + s, y + s, boxW - 2 * s, (headerH - 2) * s, new Color(1f, 0.87f, 0.6f, 0.55f * fade));

            var brown = new Color(0.22f, 0.15f, 0.09f, fade);
            // The title goes through MuffetText.T so English mode shows its translation; the
            // effect message is printed as passed to Show.
            Print(MuffetText.T("머펫의 차"), x + PadPx * s, y + PadPx * s, s, brown);

            // effect result line below the header
            var msgTint = boon ? new Color(0.14f, 0.35f, 0.16f, fade) : new Color(0.47f, 0.15f, 0.17f, fade);
            // The first effect line starts 4 unscaled pixels below the header block.
            var ly = y + (headerH + 4) * s;
            foreach (var ln in lines)
            {
                Print(ln, x + PadPx * s, ly, s, msgTint);
                ly += LineHeightPx * s;
            }
        }
        finally
        {
            // Restoring the tint keeps it out of other OnGUI code. The depth stays set, as it is
            // read after OnGUI returns to order this script's GUI.
            GUI.color = oldColor;
        }
    }

    /// <summary>
    /// The atlas texture is created in code, so it is released here together with the component.
    /// </summary>
    private void OnDestroy()
    {
        if (atlas != null)
            Destroy(atlas);
        if (instance == this)
            instance = null;
    }
}
