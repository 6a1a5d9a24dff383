/*
 * Reads the menu-related files from a disc image, checks that many fixed overlay words, table
 * sizes and text counts match expected values, and converts the tables into JSON catalogs for the
 * main menu, Gear equipment, merchants and name entry. The constructor loads and splits the shared
 * source files once, and most methods then read from those cached arrays, unpacking packed members
 * when they are used. MainMenuNode runs a long chain of checks that throw InvalidDataException on
 * the first mismatch, and only then assembles its object, calling Gear, which calls
 * GearEquipmentNode. Each JsonElement method serializes the matching node method, and Japanese
 * discs shift some overlay addresses and skip several checks.
 */
namespace Bramezo.Disc;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Resolves the original PS1 menu item/equipment/status-copy overlay rows.</summary>
public sealed class MenuTables
{
    /// <summary>
    /// Address that maps to byte 0 of _overlay; OverlayOffset subtracts it to turn an address into
    /// a byte index.
    /// </summary>
    public const long Base = 0x801c_5000;
    /// <summary>
    /// Row counts for the catalogs; Items, Weapons and Accessories bound the MainMenuNode loops.
    /// </summary>
    public const int Items=150, Weapons=100, Accessories=200, EtherCells=12, Deathblows=13;
    public const int GearBlocks = 17, Merchants = 40, GearMerchants = 30;
    /// <summary>
    /// Expected words at overlay byte offsets 0, 4, 8 and so on; on Japanese discs each is compared
    /// after subtracting 28.
    /// </summary>
    private static readonly uint[] Dispatch = [0x801c5448, 0x801c53b8, 0x801c53d0,
        0x801c53e0, 0x801c5400, 0x801c5410, 0x801c5430, 0x801c5380, 0x801c5390, 0x801c5440];
    /// <summary>
    /// The seven main-menu entries; Orb and Glyph must equal the word pair in the matching 8-byte
    /// slot of the label table at 0x801ea19c, and they are copied to the "Entries" output.
    /// </summary>
    private static readonly (string Id, string Label, int Orb, int Glyph)[] Entries = [
        ("exit","Exit",265,305), ("file", "File",266,304), ("gear", "Gear",267,303),
        ("abilities", "Abilities",268,302), ("items",  "Items",269,301),
        ("equip", "Equip",270,300), ("status","Status",271,299)];
    /// <summary>
    /// Twenty bytes that must appear both in the overlay at 0x801e9808 and in directory 16 file 8.
    /// </summary>
    private static readonly byte[] Pilots = [0, 0, 1, 2, 3, 4, 5, 7, 8, 6, 1, 9, 3, 4, 5, 0, 9, 15, 15, 15];
    /// <summary>
    /// For entry i, Data must equal the word at 0x801c522c + i*4, and the word at Base must be
    /// 0x34050000 ORed with Character; only checked on non-Japanese discs.
    /// </summary>
    private static readonly (long Data, long Base, int Character)[] Links = [
        (0x801E3F1C, 0x801E3F58, 1), (0x801E3F5C, 0x801E3F98, 15),
        (0x801E3F9C, 0x801E3FD8, 10), (0x801E3FDC, 0x801E4018, 11),
        (0x801E401C, 0x801E4058, 12), (0x801E4080, 0x801E40BC, 13),
        (0x801E4114, 0x801E414C, 14)];

    /// <summary>
    /// Raw bytes of directory 16 file 3; read only through OverlayOffset so the Japanese data shift
    /// applies.
    /// </summary>
    private readonly byte[] _overlay;
    private readonly byte[] _kernel;
    private readonly byte[] _bundle;
    private readonly byte[] _tableContainer;
    /// <summary>
    /// Members of directory 16 file 0, still packed; Table unpacks one again on every call.
    /// </summary>
    private readonly byte[][] _tables;
    /// <summary>
    /// Members of the unpacked directory 1 file 5, passed directly to the text decoder without
    /// further unpacking.
    /// </summary>
    private readonly byte[][] _system;
    /// <summary>
    /// Members of directory 16 file -1; parts 3, 5, 6 and 7 are unpacked where they are used.
    /// </summary>
    private readonly byte[][] _bundleParts;
    readonly BramezoDisc _disc;
    /// <summary>
    /// Font lead value passed to every text decode in Messages.
    /// </summary>
    readonly int _wideLead;
    /// <summary>
    /// -0x1b8 on Japanese discs, otherwise 0; OverlayOffset adds it only for addresses at or above
    /// 0x801e9000.
    /// </summary>
    readonly int _dataDelta;

    /// <summary>
    /// Construction also registers the kernel bytes with GearKernelRecords and loads the font to
    /// get its lead.
    /// </summary>
    public MenuTables(BramezoDisc disc)
    {
        _disc = disc;
        _overlay = disc.DirectoryFile(16, 3);
        _kernel = disc.DirectoryFile(16, 1);
        GearKernelRecords.Register(_kernel);
        _bundle = disc.DirectoryFile(16, -1);
        _bundleParts = ResourceContainer.Split(_bundle, 1, 255, true);
        _tableContainer = disc.DirectoryFile(16, 0);
        _tables = ResourceContainer.Split(_tableContainer, 1, 255, true);
        _system = ResourceContainer.Split(BramezoDisc.Unpack(disc.DirectoryFile(1, 5)), 1, 255, true);
        _wideLead = BramezoFont.Load(disc).Lead;
        _dataDelta = disc.IsJapanese ? -0x1b8 : 0;
    }

    /// <summary>
    /// Unpacks on each call, so callers that need a table twice store it in a local.
    /// </summary>
    byte[] Table(int member) => BramezoDisc.Unpack(_tables[member]);
    List<TextMessage> Messages(byte[] block) => BramezoText.Messages(block,null,_wideLead);
    /// <summary>
    /// Returns "" for an index past the end instead of throwing, so short text blocks give empty
    /// names.
    /// </summary>
    static string Line(List<TextMessage> text, int index) => index < text.Count ? text[index].Text.Trim() : "";
    static ushort U16(byte[] data,int at) => BramezoBinary.U16(data,at);
    static uint U32(byte[] data,int at) => BramezoBinary.U32(data,at);
    /// <summary>
    /// Example: 0x801c5448 gives 0x448; on a Japanese disc 0x801ea19c gives 0x2519c - 0x1b8 =
    /// 0x24fe4.
    /// </summary>
    int OverlayOffset(long address) => (int)(address - Base) + (address >= 0x801e_9000 ? _dataDelta : 0);
    uint Overlay32(long address) => U32(_overlay,OverlayOffset(address));
    ushort Overlay16(long address) => U16(_overlay,OverlayOffset(address));
    /// <summary>
    /// Only builds the exception; callers throw it.
    /// </summary>
    static InvalidDataException Unverified(string what) => new($"Unverified original {what}.");
    /// <summary>
    /// Decodes the kernel on every access; callers slice or index the result.
    /// </summary>
    public string[] Names => BramezoNames.Decode(_kernel);

    public string[] MenuText()
    {
        // Returns every message of bundle part 3 untrimmed; Gear reads entries 120 and 121 of the
        // same list.
        var text=Messages(BramezoDisc.Unpack(_bundleParts[3]));
        return text.Select(m=>m.Text).ToArray();
    }

    public JsonElement MainMenu() => JsonSerializer.SerializeToElement(MainMenuNode());

    /// <summary>
    /// Verification comes first and assembly second, so no partial catalog is returned; the local
    /// functions at the end capture the item records.
    /// </summary>
    public JsonObject MainMenuNode()
    {
        // The dispatch words are read at raw offsets i*4, not through OverlayOffset, so the
        // Japanese shift is applied to the expected value instead.
        uint shift=_disc.IsJapanese?28u:0u;
        for (int i=0;i<Dispatch.Length;i++) if (U32(_overlay,i*4)!=Dispatch[i]-shift) throw Unverified("main-menu dispatch");
        // Entry i sits at 0x801ea19c + i*8; for i = 2 the words at 0x801ea1ac and 0x801ea1b0 must
        // be 267 and 303.
        for (int i=0;i<Entries.Length;i++)
            if (Overlay32(0x801e_a19c+i*8)!=Entries[i].Orb || Overlay32(0x801e_a19c+i*8+4)!=Entries[i].Glyph)
                throw Unverified("main-menu entries");

        // Each option row holds four word pairs; 0xffff pairs pad the three-option rows, which
        // matches the three StatusOptions and FileOptions strings written later, while Gear uses
        // all four.
        if (!MultiOptionRow(6).SequenceEqual(new uint[]{272,308,273,307,274,306,0xffff,0xffff}))
            throw Unverified("Status options");
        if (!MultiOptionRow(2).SequenceEqual(new uint[]{272,318,273,317,274,316,275,319}) ||
            !MultiOptionRow(1).SequenceEqual(new uint[]{272,298,273,297,274,295,0xffff,0xffff}))
            throw Unverified("Gear or File options");

        // The first eleven kernel names are the playable characters; an empty one stops the build.
        var names=Names[..11];
        if (names.Any(string.IsNullOrEmpty)) throw new InvalidDataException("An original character has no name.");

        // Item records are 16 bytes: byte 6 holds availability bits, bit 0 of the halfword at 4
        // marks party use, byte 8 is the factor, and halfwords 10 and 12 hold flags and mask.
        var records=Table(0); var description=Messages(_system[22]); var itemText=Messages(Table(14));
        if (records.Length<150*16 || description.Count<150 || itemText.Count<150)
            throw new InvalidDataException("Truncated original item tables.");
        JsonArray itemMenu=new();
        for (int item=0;item<Items;item++)
        { int at=item*16; itemMenu.Add(new JsonObject
        {["Name"]=description[item].Text.Trim('\n'), ["Description"]=itemText[item].Text.Trim('\n').Replace('\n',' '),
         ["Availability"]=records[at+6], ["Party"]=(U16(records,at+4)&1)!=0,
         ["Factor"]=records[at+8], ["Flags"]=U16(records,at+10), ["Mask"]=U16(records,at+12)}); }
        // Weapon records come from table 1 and accessory records from table 2, both 16 bytes; only
        // 150 accessory names are required, and accessories beyond them get an empty name.
        var equipment=Table(1); var effects=Table(2);
        var weaponNames=Messages(_system[23]); var accessoryNames=Messages(_system[17]);
        if (equipment.Length<100*16 || effects.Length<200*16 || weaponNames.Count<100 || accessoryNames.Count<150)
            throw new InvalidDataException("Truncated original equipment tables.");
        var weaponText=Messages(Table(52)); var accessoryText=Messages(Table(53));
        // Exact counts of three description lines each, for 100 weapons and 150 accessories.
        if (weaponText.Count!=300 || accessoryText.Count!=450) throw Unverified("equipment descriptions");
        // Joins lines item*3 to item*3+2 and drops empty ones; weapon 5 uses messages 15, 16 and
        // 17, and accessory 150 needs index 452, beyond 450, so it gets "".
        string Described(List<TextMessage> text,int item)=>item*3+2<text.Count
            ?string.Join(' ',Enumerable.Range(0,3).Select(row=>text[item*3+row].Text.Trim('\n')).Where(line=>line.Length!=0))
            :"";
        JsonArray weapons=new();
        for (int weapon=0;weapon<Weapons;weapon++)
        { int at=weapon*16; weapons.Add(new JsonObject
        {["Name"]=weaponNames[weapon].Text.Trim('\n'), ["Description"]=Described(weaponText,weapon), ["Mask"]=U16(equipment,at),
         ["Class"]=equipment[at+6], ["Trait0"]=U16(equipment,at+8),
         ["Trait2"]=equipment[at+10], ["Trait3"]=equipment[at+11], ["Power"]=equipment[at+12]}); }
        JsonArray accessories=new();
        for (int accessory=0;accessory<Accessories;accessory++)
        { int at=accessory*16; if (effects[at+9]>10) throw Unverified("accessory effect type");
          accessories.Add(new JsonObject
          {["Name"]=accessory<accessoryNames.Count?accessoryNames[accessory].Text.Trim('\n'):"",
           ["Description"]=Described(accessoryText,accessory), ["Mask"]=U16(effects,at),
           ["Armour"]=effects[at+8], ["Effect"]=effects[at+9], ["Value"]=U16(effects,at+10),
           ["Amount"]=effects[at+12], ["Select"]=effects[at+13], ["Group"]=U16(effects,at+14)}); }
        // Sixteen halfwords where entry n equals 1<<n, for example entry 3 is 8; the ability table
        // checked below runs the other way, so its entry 3 is 0x1000.
        for (int bit=0;bit<16;bit++) if (Overlay16(0x801e_96a8+bit*2)!=(1<<bit)) throw Unverified("wearer masks");

        uint[] equipProcedures=[0x801e0c5c,0x801e0c9c,0x801e0c5c,0x801e0d24,0x801e0c04,0x801e0bfc,
            0x801e0f74,0x801e0f74,0x801e0f74,0x801e0d58,0x801e0d7c];
        // Skipped on Japanese discs, where only the data shift is known.
        if (!_disc.IsJapanese && Enumerable.Range(0,11).Any(i=>Overlay32(0x801c_515c+i*4)!=equipProcedures[i]))
            throw Unverified("Equip inputs");
        // Kernel bytes 8888 through 8983 must all be 100; IndexOfAnyExcept returns -1 only when
        // every byte matches.
        if (_kernel.Length<8984 || _kernel.AsSpan(8888,96).IndexOfAnyExcept((byte)100)>=0)
            throw Unverified("initial ammunition counters");

        for (int bit=0;bit<16;bit++) if (Overlay16(0x801e_96c8+bit*2)!=(0x8000>>bit))
            throw Unverified("ability masks");
        uint[] abilityProcedures=[0x801de1a0,0x801de1ec,0x801de1c8,0x801de204,0x801de154,0x801de198,
            0x801de238,0x801de238,0x801de238,0x801de218,0x801de224];
        if (!_disc.IsJapanese && Enumerable.Range(0,11).Any(i=>Overlay32(0x801c_512c+i*4)!=abilityProcedures[i]))
            throw Unverified("Abilities inputs");
        // One halfword per character, each a bitmask over its twelve ether cells; the expected 6
        // for character 4 selects cells 1 and 2.
        var usable=Enumerable.Range(0,11).Select(u=>(int)Overlay16(0x801e_97f0+u*2)).ToArray();
        if (!usable.SequenceEqual(new[]{2,0,1,0,6,0,0,1,0,1,0})) throw Unverified("field-usable ethers");

        // Each character has 16 text slots, of which 12 are used; cell k of character c is name
        // c*16+k, with description lines (c*16+k)*2 and +1.
        var activeText=Messages(_system[20]); var etherText=Messages(Table(15));
        var requirements=Table(43);
        if (activeText.Count<16*11 || etherText.Count<16*11*2 || requirements.Length<11*272)
            throw new InvalidDataException("Truncated original ability tables.");
        // The requirement table must be byte-identical to the unpacked first member of directory
        // 18 file 0.
        var resultRequirements=ResourceContainer.Split(_disc.DirectoryFile(18,0),1,255,true)[0];
        if (!requirements.AsSpan().SequenceEqual(BramezoDisc.Unpack(resultRequirements)))
            throw new InvalidDataException("The menu and Result deathblow requirement tables differ.");
        JsonArray etherRows=new(), skillRows=new();
        var exact=new (bool Active, string Name)[11][];
        // Character c uses table 3+c; ether cells are 40-byte records from byte 880, where bit 0
        // of the first halfword marks party use, byte 17 is power and byte 19 is cost.
        for (int character=0;character<11;character++)
        {
            var block=Table(3+character);
            var deathblowNames=Messages(_system[character]);
            if (block.Length<1520) throw new InvalidDataException("Truncated original technique block.");
            JsonArray ether=[]; exact[character]=new (bool,string)[12];
            for (int cell=0;cell<12;cell++)
            {
                string name=Line(activeText,character*16+cell);
                bool active=(U16(block,880+cell*40)&1)!=0;
                exact[character][cell]=(active,name);
                ether.Add(new JsonObject
                {["Name"]=name,["Description"]=string.Join(' ',Enumerable.Range(0,2).Select(row=>Line(etherText,(character*16+cell)*2+row)).Where(text=>text.Length!=0)),
                 ["Cost"]=block[880+cell*40+19],["Party"]=active,["Power"]=block[880+cell*40+17]});
            }
            etherRows.Add(ether);
            JsonArray requirementRows=[];
            // Each character has 272 bytes holding 13 rows of seven halfwords; character 1, row 2,
            // column 3 is read at 272 + 28 + 6 = 306.
            for (int row=0;row<13;row++)
                requirementRows.Add(new JsonArray(Enumerable.Range(0,7)
                    .Select(k=>(JsonNode)JsonValue.Create(U16(requirements,character*272+row*14+k*2))).ToArray()));
            skillRows.Add(new JsonObject{
                ["Names"]=new JsonArray(Enumerable.Range(0,13)
                    .Select(row=>(JsonNode)JsonValue.Create(row<deathblowNames.Count?Line(deathblowNames,row):"")).ToArray()),
                ["Ap"]=new JsonArray(Enumerable.Range(0,7)
                    .Select(row=>(JsonNode)JsonValue.Create((int)block[(row+7)*40+23])).ToArray()),
                ["Requirements"]=requirementRows});
        }
        JsonArray deathblows=new();
        for (int deathblow=0;deathblow<13;deathblow++)
        {
            // Thirteen five-byte rows of button glyphs padded with 255; only glyphs 249, 250 and
            // 251 may remain.
            var glyphs=_overlay.AsSpan(OverlayOffset(0x801e_97ac)+deathblow*5,5).ToArray().Where(g=>g!=255).ToArray();
            if (glyphs.Any(g=>g is not (249 or 250 or 251))) throw Unverified("deathblow button glyphs");
            // For the first seven rows, 249 counts 3, 250 counts 1 and 251 counts 2; a row of 249
            // then 250 sums to 4, matching deathblow 0.
            if (deathblow<7 && glyphs.Sum(g=>g==249?3:g==250?1:2)!=new[]{4,5,5,6,6,6,6}[deathblow])
                throw Unverified("deathblow button AP");
            deathblows.Add(new JsonArray(glyphs.Select(g=>JsonValue.Create((int)g)).ToArray()));
        }
        // Every set usable bit must point at a named cell; only party-wide cells are collected,
        // and the result must be exactly character 4, cell 2, so cell 1 there must not be
        // party-wide.
        var usableEthers=new List<(int,int)>();
        for (int u=0;u<11;u++)
            for (int cell=0;cell<12;cell++)
                if ((usable[u]>>cell&1)!=0)
                {
                    if (exact[u][cell].Active) usableEthers.Add((u,cell));
                    if (exact[u][cell].Name.Length==0)
                        throw new InvalidDataException("A field-usable ether has no name.");
                }
        if (!usableEthers.SequenceEqual(new[]{(4,2)})) throw Unverified("whole-party field ethers");
        // Byte 6 bit 0x80 marks field use and bit 0x20 a location requirement; field items may set
        // no flag bits outside 0xc007.
        var usableItems=Enumerable.Range(0,Items).Where(MayUseInField).ToArray();
        if (!usableItems.SequenceEqual(new[]{1,2,3,4,5,6,7,8,9,33,34,46,49,50,51,52,53,54,55,56,57,58,59,63,64,65,72,73,74,75}))
            throw Unverified("field-usable items");
        if (!usableItems.Where(RequiresLocationDescriptor).SequenceEqual(new[]{50}))
            throw Unverified("location-gated items");
        if (usableItems.Any(HasFieldMisapplication))
            throw new InvalidDataException("A field-usable item carries an effect the field routine ignores.");
        var node=new JsonObject{
        ["Schema"]=1,
        ["Names"]=Strings(names),
        ["StatusOptions"]=Strings("Equip","Abilities","Skills"),
        ["GearOptions"]=Strings("Equip","Abilities","Gear Option","Get ON - OFF"),
        ["FileOptions"]=Strings("Delete","Copy","Save"),
        ["Items"]=itemMenu,
        ["Weapons"]=weapons,["Accessories"]=accessories,["Ethers"]=etherRows,
        ["EtherUsable"]=new JsonArray(usable.Select(u=>(JsonNode)JsonValue.Create(u)).ToArray()),
        ["Deathblows"]=skillRows,["DeathblowButtons"]=deathblows};
        // Adds the Gear keys to node, so it must run after node is built.
        Gear(node);
        node["Entries"]=new JsonArray(Entries.Select(e=>(JsonNode)new JsonObject{
            ["Id"]=e.Id,
            ["Label"]=e.Label,["Orb"]=e.Orb,["Glyph"]=e.Glyph}).ToArray());
        // The overlay hash is SHA-256 written as lowercase hex.
        node["Source"]=new JsonObject{
            ["directory"]=16,["file"]=3,["base"]=Base,
            ["entry"]=0x801c_62a8,["dispatch"]=0x801c_531c,["labels"]=0x801e_a19c,
            ["overlay_sha256"]=Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(_overlay))};
        return node;

        // Reads the eight words of a 32-byte row at 0x801ea1ec; this address is above 0x801e9000,
        // so it takes the Japanese shift.
        uint[] MultiOptionRow(int row)=>Enumerable.Range(0,8).Select(i=>Overlay32(0x801e_a1ec+row*32+i*4)).ToArray();
        bool MayUseInField(int item)=>(records[item*16+6]&0x80)!=0;
        bool RequiresLocationDescriptor(int item)=>(records[item*16+6]&0x20)!=0;
        bool HasFieldMisapplication(int item)=>(U16(records,item*16+10)&~0xc007)!=0;
    }

    static JsonArray Strings(params string[] values)
        =>new(values.Select(v=>(JsonNode)JsonValue.Create(v)).ToArray());

    /// <summary>
    /// Verifies the pilot table, the mirror links and the boarding texts before writing
    /// GearEquipment, GearEthers, GearOptionRows and Boarding into catalog.
    /// </summary>
    void Gear(JsonObject catalog)
    {
        if (!_overlay.AsSpan(OverlayOffset(0x801e_9808),20).SequenceEqual(Pilots))
            throw Unverified("Gear pilot table");
        // The same twenty bytes must also appear in directory 16 file 8, at an offset that depends
        // on the language.
        if (!_disc.DirectoryFile(16,8).AsSpan(_disc.IsJapanese?0x1_2130:0x1_20F4,20).SequenceEqual(Pilots))
            throw new InvalidDataException("The menu and shop Gear pilot tables differ.");
        if (!_disc.IsJapanese)
            for (int i=0;i<Links.Length;i++)
                if (Overlay32(0x801c_522c+i*4)!=Links[i].Data
                    || (int)Overlay32(Links[i].Base)!=(0x3405_0000|Links[i].Character))
                    throw Unverified("Gear mirror");

        var text=Messages(BramezoDisc.Unpack(_bundleParts[3]));
        // The two six-byte sequences differ only in their fourth byte.
        if (!_overlay.AsSpan(OverlayOffset(0x801e_a568),6).SequenceEqual(new byte[]{0x12,0x11,0x77,0x78,0x13,0x14})
            || !_overlay.AsSpan(OverlayOffset(0x801e_a568)+6,6).SequenceEqual(new byte[]{0x12,0x11,0x77,0x79,0x13,0x14}))
            throw Unverified("Gear texts");
        string[] boarding=[text[120].Text.Trim(),text[121].Text.Trim()];
        // Japanese discs only need both labels to be non-empty.
        if (!(_disc.IsJapanese ? boarding[0].Length!=0 && boarding[1].Length!=0
            : boarding.SequenceEqual(["Get on","Get off"]))) throw Unverified("Get on / Get off texts");

        catalog["GearEquipment"]=GearEquipmentNode();
        var gearEtherNames=Messages(_system[0x30]); var gearOptionNames=Messages(_system[0x34]);
        var gearEtherText=Messages(Table(20)); var gearOptionText=Messages(Table(21));
        JsonArray etherRows=new(), optionRows=new();
        // Gear g uses table 22+g; ether cells are 40-byte records from byte 840 with cost at byte
        // 19, and option records are 40 bytes from byte 1480 with fuel at halfword 36 and party
        // use in bit 0.
        for (int gear=0;gear<17;gear++)
        {
            var block=Table(22+gear);
            // 1640 bytes covers the last option fuel halfword at 1480 + 120 + 36.
            if (block.Length<20*82) throw new InvalidDataException("Truncated original Gear block.");
            etherRows.Add(new JsonArray(Enumerable.Range(0,12).Select(cell=>(JsonNode)new JsonObject
            {["Name"]=Line(gearEtherNames,gear*16+cell),
             ["Description"]=string.Join(' ',Enumerable.Range(0,2).Select(row=>Line(gearEtherText,(gear*16+cell)*2+row)).Where(t=>t.Length!=0)),
             ["Cost"]=block[840+cell*40+19]}).ToArray()));
            // Option text uses gear*4+option for names and gear*8+option*2 plus row for
            // description lines.
            var options=new JsonArray(Enumerable.Range(0,4).Select(option=>(JsonNode)new JsonObject
            {["Name"]=Line(gearOptionNames,gear*4+option),
             ["Description"]=string.Join(' ',Enumerable.Range(0,2).Select(row=>Line(gearOptionText,gear*8+option*2+row)).Where(t=>t.Length!=0)),
             ["Fuel"]=U16(block,1480+option*40+36),["Party"]=(U16(block,1480+option*40)&1)!=0}).ToArray());
            // Option 0 must be Fix Frame HP with zero fuel and not party-wide.
            string optionName=Line(gearOptionNames,gear*4);
            if (!(_disc.IsJapanese ? optionName.Length!=0 : optionName=="Fix Frame HP") || U16(block,1480+36)!=0
                || (U16(block,1480)&1)!=0)
                throw Unverified("Fix Frame HP row");
            optionRows.Add(options);
        }
        catalog["GearEthers"]=etherRows; catalog["GearOptionRows"]=optionRows;
        catalog["Boarding"]=Strings(boarding);
    }

    public JsonElement GearEquipment() => JsonSerializer.SerializeToElement(GearEquipmentNode());

    /// <summary>
    /// Each tuple gives kind, data table, record size, name source and description table;
    /// Accessories and Weapons take names from _system, the others from Table.
    /// </summary>
    public JsonObject GearEquipmentNode()
    {
        var node=new JsonObject{["Schema"]=1};
        foreach (var (kind,table,record,nameTable,description) in new[]{
            ("Frames",16,24,45,48),("Engines",18,16,46,49),("Armour",17,20,44,47),("Accessories",19,28,50,51),("Weapons",42,20,51,50)})
        {
            var names=Messages(kind is "Accessories" or "Weapons"?_system[nameTable]:Table(nameTable));
            var descriptions=Messages(Table(description));
            var rows=new JsonArray();
            var raw=Table(table);
            // Trailing bytes shorter than a record are ignored; a 100-byte Frames table gives four
            // 24-byte rows and drops 4 bytes.
            for (int at=0;at + record <= raw.Length;at+=record)
            { int N=at/record; var obj=new JsonObject
              { ["Flags"]=U32(raw,at), ["Name"]=N<names.Count?names[N].Text.Trim():"",
                ["Description"]=N<descriptions.Count?descriptions[N].Text.Trim():""};
              switch(kind){
              case "Frames": obj["Price"]=U16(raw,at+10); obj["MaxHp"]=U32(raw,at+4);
                  obj["Weight"]=U16(raw,at+8); obj["Agility"]=raw[at+20];
                  obj["Attribute9e"]=raw[at+21]; obj["Attribute9d"]=raw[at+22]; obj["Attribute9f"]=raw[at+23]; break;
              case "Engines": obj["Price"]=U16(raw,at+10); obj["MaxFuel"]=U16(raw,at+6);
                  obj["Output"]=raw[at+12]; obj["Scale"]=raw[at+13]; obj["Response"]=raw[at+14]; break;
              case "Armour": obj["Price"]=U16(raw,at+4); obj["Defence"]=U16(raw,at+8); obj["EtherDefence"]=U16(raw,at+10); break;
              case "Accessories":
                  obj["Price"]=U16(raw,at+4); obj["Weight"]=U16(raw,at+6);
                  obj["Defence"]=raw[at+13]; obj["EtherDefence"]=raw[at+14]; obj["Fire"]=raw[at+16];
                  obj["Water"]=raw[at+17]; obj["Wind"]=raw[at+18]; obj["Earth"]=raw[at+19];
                  obj["Power"]=raw[at+20]; obj["Effect"]=raw[at+21]; obj["EffectValue"]=U16(raw,at+22);
                  obj["Accuracy"]=raw[at+24]; obj["Duration"]=raw[at+26]; obj["EtherAmp"]=raw[at+27]; obj["Group"]=U16(raw,at+8); break;
              // The default branch handles the Weapons kind.
              default: obj["Price"]=U16(raw,at+8); obj["Compatibility"]=U32(raw,at+4);
                  obj["PowerTrait"]=raw[at+14]; obj["Accuracy"]=raw[at+16]; obj["StatusChance"]=raw[at+17];
                  obj["StatusMask"]=U16(raw,at+18); obj["Class"]=raw[at+15];
                  break;
              } rows.Add(obj); }
            node[kind]=rows;
        }
        node["PilotNames"]=Strings(Names[..11]);
        JsonArray defaults=new();
        // Kernel records of 0xa4 bytes from 2424 up to 5704, which gives 3280 / 164 = 20 default
        // loadouts.
        for (int at=2424;at<5704;at+=0xa4)
            defaults.Add(new JsonObject { ["Frame"]=_kernel[at+2], ["Engine"]=_kernel[at+3],
                ["PrimaryWeapon"]=_kernel[at+4], ["SecondaryWeapon"]=_kernel[at+5], ["TertiaryWeapon"]=_kernel[at+7],
                ["Armour"]=_kernel[at+8], ["Accessories"]=new JsonArray(_kernel[at+9],_kernel[at+10],_kernel[at+11]),
                ["Weapon"]=_kernel[at+12],["WeightCapacity"]=_kernel[at+117],["SecondGun"]=_kernel[at+15],["Attribute74"]=_kernel[at+116]});
        node["Defaults"]=defaults;
        return node;
    }

    public JsonElement Merchant(int merchant) => JsonSerializer.SerializeToElement(MerchantNode(merchant));

    public JsonObject MerchantNode(int merchant)
    {
        // The unsigned cast also rejects negative selectors.
        if ((uint)merchant>=40)
            throw new ArgumentOutOfRangeException(nameof(merchant),merchant,"Invalid original merchant stock selector.");
        // Each merchant has a 92-byte record in bundle part 6, holding three 30-byte lists:
        // weapons at 0, accessories at 30, items at 60.
        var file=BramezoDisc.Unpack(_bundleParts[6]);
        // Item records are member 2 of directory 12 file 1, with the price at halfword 2.
        var names=BramezoDisc.Unpack(ResourceContainer.Split(_disc.DirectoryFile(12,1),1,1024,true)[2]);
        // The check covers the 90 bytes the three lists read.
        if (merchant*92+0x5a>file.Length) throw new InvalidDataException("Truncated original merchant stock record.");
        var weapons=Table(1); var accessories=Table(2);
        JsonArray stock=new(); HashSet<int> unique=[];
        // Ids are combined as kind*256+item, so weapon 5 becomes 261; zero bytes mark empty slots.
        foreach (var (kind,offset,table,priceOffset,textIndex) in new[]{(1,0,weapons,4,23),(2,30,accessories,2,17),(0,60,names,2,22)})
        {
            // An id must also fall below the message count of its name text block.
            int count=BramezoText.Count(_system[textIndex]);
            var source=file.AsSpan(merchant*92+offset,30);
            for (int id=0;id<source.Length;id++)
            {
                byte item=source[id];
                if (item==0) continue;
                if (item*16+16>table.Length || item>=count)
                    throw new InvalidDataException("Merchant stock exceeds its original item table.");
                // The same id in any list of one merchant throws.
                if (!unique.Add(kind*256+item)) throw new InvalidDataException("A merchant repeats a stock item.");
                stock.Add(new JsonObject{["item"]=kind*256+item,["price"]=U16(table,item*16+priceOffset)});
            }
        }
        // Sell prices are half the record price, so 300 becomes 150; items with byte 6 bit 0x10
        // set are not allowed, while weapons and accessories always are.
        JsonArray sales=[];
        // Ids start at 1 and stop before 256 or the record count, whichever is smaller.
        for (int item=1;item<Math.Min(256,names.Length/16);item++)
            sales.Add(new JsonObject{["item"]=item,["price"]=U16(names,item*16+2)>>1,
                ["allowed"]=(names[item*16+6]&0x10)==0});
        foreach (var (kind,content,offset) in new[]{(1,weapons,4),(2,accessories,2)})
            for (int index=1;index<Math.Min(256,content.Length/16);index++)
                sales.Add(new JsonObject{["item"]=kind*256+index,
                    ["price"]=U16(content,index*16+offset)>>1,["allowed"]=true});
        return new JsonObject{["schema"]=1,["merchant"]=merchant,["stock"]=stock,
            ["sales"]=sales};
    }

    /// <summary>
    /// Thirty 100-byte records in bundle part 7, each holding five 20-byte lists; kind 1 is at
    /// offset 0 and kind 0 at 20, so kind order does not follow offset order.
    /// </summary>
    public JsonElement GearMerchant(int merchant)
    {
        if ((uint)merchant>=30) throw new ArgumentOutOfRangeException(nameof(merchant),merchant,
            "Invalid original Gear merchant selector.");
        var file=BramezoDisc.Unpack(_bundleParts[7]);
        if (merchant*100+100>file.Length) throw new InvalidDataException("Truncated original Gear merchant stock.");
        JsonArray items=new();
        foreach (var (kind,offset) in new[]{(0,20),(1,0),(2,40),(3,80),(4,60)})
        {
            var raw=file.AsSpan(merchant*100+offset,20);
            // Zero bytes are skipped, and repeated items are kept as they are.
            foreach(var item in raw) if(item!=0) items.Add(new JsonObject{["Kind"]=kind,["Item"]=item});
        }
        return JsonSerializer.SerializeToElement(new JsonObject{["Merchant"]=merchant,["Stock"]=items});
    }

    /// <summary>
    /// Indices are deduplicated and sorted before use, and each must be 0 to 30.
    /// </summary>
    public JsonElement NameEntry(IEnumerable<int> indices)
    {
        var names=BramezoDisc.Unpack(_bundleParts[5]); var names2=Names;
        // Bundle part 5 has a 32-byte header followed by three slot bytes per name.
        if (names.Length<32+31*3) throw new InvalidDataException("Truncated name-entry slot table.");
        JsonArray entries=new();
        foreach (int name in indices.Distinct().Order())
        {
            if ((uint)name>=31) throw new ArgumentOutOfRangeException(nameof(indices),name,"Invalid original name slot.");
            var slots=new List<int>(); var slotSpan=names.AsSpan(32+name*3,3);
            for (int i=0;i<slotSpan.Length;i++) { var raw=slotSpan[i];
                if (raw>=31) throw new InvalidDataException("The name-entry table selects a slot outside the kernel names.");
                // Repeated slots collapse in first-seen order, so bytes 4, 4, 7 give slots 4 and
                // 7.
                if (!slots.Contains(raw)) slots.Add(raw); }
            if (names2[name].Length==0) throw new InvalidDataException("The source edits an unnamed slot.");
            entries.Add(new JsonObject{["Index"]=name,["Slots"]=new JsonArray(slots.Select(s=>(JsonNode)s).ToArray()),
                ["MaxLength"]=name<11?9:10,["Default"]=names2[name]});
        }
        return JsonSerializer.SerializeToElement(new JsonObject{["Names"]=Strings(names2),["Entries"]=entries});
    }
}
