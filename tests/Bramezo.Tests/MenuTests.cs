/*
 * Drives the menu states one press at a time against a small world and catalogs that are built
 * from JSON text generated by Rows. Every catalog row is alike, so the effect of one item, weapon,
 * ability or Gear part can be traced by hand. Most states open from a main menu made by Menu; the
 * shops, party organiser and name entry are opened through Request with the shared receipt
 * instead. The tests then feed numeric codes or named actions and check the roster, inventory and
 * gold the screens change. The Overlay stub keeps only layers, so presenters and menus can be
 * checked without an engine.
 */
using System.Text.Json;
using Bramezo.Ui;
using CalnoDex.Display;
using CalnoDex.Flow;
using CalnoDex.Imaging;

namespace Bramezo.Tests;

public class MenuTests
{
    /// <summary>
    /// A single receipt passed to every Request, Cancel and Finish call in this file; the tests
    /// never look inside it.
    /// </summary>
    private static readonly PresentationReceipt Receipt = new(1, 1, 1, 1);

    /// <summary>
    /// Turns JSON text into the root element that the catalog constructors take.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    /// <summary>
    /// Builds a JSON array of count rows, each made from its index, so Rows(3, i =&gt; $"{i}")
    /// gives "[0,1,2]".
    /// </summary>
    private static string Rows(int count, Func<int, string> row) => "[" + string.Join(",", Enumerable.Range(0, count).Select(row)) + "]";

    /// <summary>Eleven available characters at 50 of 100 HP, the given party, and the five empty banks.</summary>
    private static BramezoWorld World(params int[] party)
    {
        var world = new BramezoWorld();
        // Every id from 0 to 10 goes in as inactive first, so that SetActive can then pick the
        // party from characters that already exist.
        for (int id = 0; id < 11; id++)
            world.Roster.AddInactive(new CharacterState(id) { Available = true, Hp = 50, MaxHp = 100 });
        world.Roster.SetActive(party);
        // Tests use category 0 for usable items and category 1 for weapons; the debug fill check
        // counts against category 4's 150 slots.
        world.Inventory.Categories = [new ItemStack[150], new ItemStack[100], new ItemStack[200], new ItemStack[100], new ItemStack[150]];
        return world;
    }

    /// <summary>
    /// Fails the test at once if Open refuses, so no later step runs on a closed menu.
    /// </summary>
    private static MainMenuState Menu(BramezoWorld world, int mode = 0)
    {
        var menu = new MainMenuState();
        Assert.True(menu.Open(world, mode));
        return menu;
    }

    /// <summary>Weapon n has power n; every item but the empty id 0 fits every character.</summary>
    private static CharacterEquipmentCatalog Equipment() => new(
        Json(Rows(100, i => $$"""{"Name":"w","Mask":{{(i == 0 ? 0 : 2047)}},"Class":0,"Trait0":0,"Trait2":0,"Trait3":0,"Power":{{i}}}""")),
        Json(Rows(200, i => $$"""{"Name":"a","Mask":{{(i == 0 ? 0 : 2047)}},"Armour":0,"Effect":0,"Value":0,"Amount":0,"Select":0,"Group":0}""")));

    /// <summary>Every part costs nothing but accessories (300, fitting every Gear); Gears start with part 0 everywhere.</summary>
    private static readonly string GearJson = $$"""
        {"Schema":1,"Frames":{{Rows(180, _ => "{}")}},"Engines":{{Rows(150, _ => "{}")}},"Armour":{{Rows(150, _ => "{}")}},
         "Accessories":{{Rows(150, _ => """{"Price":300,"Flags":4294967295}""")}},"Weapons":{{Rows(100, _ => "{}")}},
         "PilotNames":[],"Defaults":{{Rows(20, _ => """{"Accessories":[0,0,0]}""")}}}
        """;

    // Job 21
    [Fact]
    public void MainMenuOpensOverTheSelectablePartyAndRemembersItsCursor()
    {
        var world = World(0, 2);
        world.PartyFrameMask = ~(1u << 2); // member 2 is not selectable
        var menu = Menu(world);

        // Party keeps the member order and puts -1 in place of anyone whose mask bit is clear, so
        // a party of 0 and 2 shows as 0, -1, -1.
        Assert.Equal(new[] { 0, -1, -1 }, menu.Party.ToArray());
        // In mode 0 a new menu starts on Exit; two Ups reach Gear, and a third reaches the entry
        // that reopening shows as Abilities.
        Assert.Equal(MainMenuEntry.Exit, menu.Entry);
        menu.Press(MainMenuInput.Up);
        menu.Press(MainMenuInput.Up);
        Assert.Equal(MainMenuEntry.Gear, menu.Entry);
        Assert.Equal(MainMenuResult.Refused, menu.Press(MainMenuInput.Accept)); // nobody holds a Gear
        menu.Press(MainMenuInput.Up);
        // Entered leaves the menu open; only the Cancel that follows closes it.
        Assert.Equal(MainMenuResult.Entered, menu.Press(MainMenuInput.Accept));
        Assert.Equal(MainMenuResult.Closed, menu.Press(MainMenuInput.Cancel));
        Assert.False(menu.IsOpen);

        // Reopening in mode 0 lands on the entry last entered, not on Exit.
        Assert.True(menu.Open(world, 0));
        Assert.Equal(MainMenuEntry.Abilities, menu.Entry);
        menu.Close();
        Assert.True(menu.Open(world, 6));
        Assert.Equal(MainMenuEntry.File, menu.Entry); // other modes start on entry 1
        menu.Close();
        // With no member selectable, Open refuses.
        world.PartyFrameMask = 0;
        Assert.False(menu.Open(world, 0));
    }

    // Job 22
    [Fact]
    public void StatusScreenPagesMembersAndRefusesSkillsToCharactersSevenAndEight()
    {
        var world = World(0, 7);
        // Attack 30 with weapon 5, whose power is 5 in Equipment, so the status page is expected
        // to show 35.
        world.Roster.Get(7).Attack = 30;
        world.Roster.Get(7).WeaponId = 5;
        var status = new StatusScreenState(Equipment());
        Assert.True(status.Open(Menu(world)));
        Assert.Equal(StatusOption.Skills, status.Option);

        // Code 9 pages to the next party member, here character 7.
        Assert.Equal(StatusScreenResult.Member, status.Press(9));
        Assert.Equal(7, status.Character.Id);
        Assert.Equal(35, status.Shown.Attack);
        // Accept (4) on Skills is refused for character 7.
        Assert.Equal(StatusScreenResult.Refused, status.Press(4));
        // Code 3 moves the option down to Equip, which character 7 may enter; code 5 then closes
        // the screen.
        status.Press(3);
        Assert.Equal(StatusOption.Equip, status.Option);
        Assert.Equal(StatusScreenResult.Entered, status.Press(4));
        Assert.Equal(StatusScreenResult.Closed, status.Press(5));
        Assert.False(status.IsOpen);
    }

    // Job 23
    [Fact]
    public void EquipScreenPreviewsCancelsAndConfirmsAWeapon()
    {
        var world = World(0);
        // Two of weapon 3 in the first weapon slot; confirming should take one of them.
        world.Inventory.Categories[1][0] = new ItemStack { Item = 3, Quantity = 2 };
        var equip = new EquipScreenState(Equipment());
        Assert.True(equip.Open(Menu(world), 0));
        var member = equip.Character;

        // Each Frame takes one input; NoInput frames let the screen settle between presses, and
        // the list opened by code 4 holds the single stack.
        equip.Frame(EquipScreenState.NoInput);
        equip.Frame(4); // open the weapon list
        equip.Frame(EquipScreenState.NoInput);
        Assert.Equal(1, equip.Count);
        Assert.Equal(3, member.WeaponId); // the highlighted weapon is previewed
        Assert.Equal(3, equip.Shown.Attack);
        // Cancel (5) drops the preview and puts back the empty weapon 0.
        equip.Frame(5);
        Assert.Equal(0, member.WeaponId);

        // Reopen the list and accept the same weapon: it stays equipped and one is taken from the
        // stack, leaving 1.
        equip.Frame(4);
        equip.Frame(EquipScreenState.NoInput);
        equip.Frame(4);
        Assert.Equal(3, member.WeaponId);
        Assert.Equal(1, world.Inventory.Categories[1][0].Quantity);
        // This cancel leaves the screen, and Frame reports false once it is closed.
        Assert.False(equip.Frame(5));
    }

    /// <summary>Item 1 restores 50 HP to one member; item 2 also sets flag bit 1 with factor 1 (the debug fill).</summary>
    private static FieldItem[] Items() => FieldItemRules.Load(Json(Rows(150, i =>
        $$"""{"Name":"i","Description":"","Availability":128,"Party":false,"Factor":1,"Flags":{{(i == 2 ? 0x8001 : 0x8000)}},"Mask":0}""")));

    // Job 24
    [Fact]
    public void ItemsScreenUsesAStackOnAMemberAndBuzzesWhenNothingIsRestored()
    {
        var world = World(0, 1);
        // Two of item 1, which restores 50 HP, in the first slot of category 0.
        world.Inventory.Categories[0][0] = new ItemStack { Item = 1, Quantity = 2 };
        var items = new ItemsScreenState(Items());
        Assert.True(items.Open(Menu(world)));

        // The first accept opens the list, the second picks the stack and starts targeting, and
        // the third uses it on member 0, taking 50 HP to 100.
        items.Frame(4);
        items.Frame(4);
        Assert.True(items.Targeting);
        items.Frame(4);
        Assert.Equal(ItemsScreenSound.Used, items.Sound);
        Assert.Equal(100, world.Roster.Get(0).Hp);
        Assert.Equal(1, world.Inventory.Categories[0][0].Quantity);
        // Member 0 is full now, so the same use buzzes and the last item in the stack is kept.
        items.Frame(4);
        Assert.Equal(ItemsScreenSound.Buzz, items.Sound);
        Assert.Equal(1, world.Inventory.Categories[0][0].Quantity);
        // Cancel out of targeting, let a frame pass, then cancel again to close the screen.
        items.Frame(5);
        items.Frame(ItemsScreenState.NoInput);
        Assert.False(items.Frame(5));
    }

    [Fact]
    public void FieldItemRulesClampRestoresWrapStatsAndRunTheDebugFill()
    {
        var world = World(0);
        var member = world.Roster.Get(0);
        member.Hp = 980; member.MaxHp = 999; member.Ep = 5; member.MaxEp = 5; member.Attack = 250; member.WeightExtra = 5;

        // From 980 of 999 HP the restore stops at 999; Apply returns false when the item took
        // effect and true when, as on the next call, there was nothing to restore.
        Assert.False(FieldItemRules.Apply(member, new FieldItem("", "", 0, false, 1, 0xC000, 0)));
        Assert.Equal(999, member.Hp);
        Assert.True(FieldItemRules.Apply(member, new FieldItem("", "", 0, false, 1, 0xC000, 0))); // both full: refused
        // Factor 10 on attack 250 gives 260, which cut to a byte is 4, below the cap.
        FieldItemRules.Apply(member, new FieldItem("", "", 0, false, 10, 4, 0x8000));
        Assert.Equal(4, member.Attack); // cut to a byte before the cap
        FieldItemRules.Apply(member, new FieldItem("", "", 0, false, 0, 2, 8));
        Assert.Equal(0, member.WeightExtra);

        // Item 2 carries the debug fill bit: ten of item 1 are expected in slot 3 of category 0,
        // and 104 filled slots in category 4.
        FieldItemRules.Apply(world, member, Items()[2]);
        Assert.Equal(new ItemStack { Item = 1, Quantity = 10 }, world.Inventory.Categories[0][3]);
        Assert.Equal(104, world.Inventory.Categories[4].Count(stack => stack.Item != 0));
    }

    private static AbilityCatalog Abilities()
    {
        // Each character gets twelve ether cells costing 8 EP with power 5, and thirteen
        // deathblows at 3 AP whose first two requirements are 100 and 40.
        string cells = Rows(12, _ => """{"Name":"e","Description":"","Cost":8,"Party":false,"Power":5}""");
        string deathblow = $$"""{"Names":{{Rows(13, _ => "\"d\"")}},"Ap":[3,3,3,3,3,3,3],"Requirements":{{Rows(13, _ => "[100,40,0,0,0,0,0]")}}}""";
        return new AbilityCatalog(Json(Rows(11, _ => cells)), Json(Rows(11, _ => "1")), Json(Rows(11, _ => deathblow)));
    }

    // Job 25
    [Fact]
    public void AbilitiesScreenCastsALearnedEtherOnAnotherMember()
    {
        var world = World(0, 1);
        var caster = world.Roster.Get(0);
        // Bit 15 of Abilities1 marks ether cell 0 as learned and cell 1 as not; 20 EP pays for two
        // casts of 8, and Ether 12 times power 5 heals 60.
        caster.Abilities1 = 0x8000; caster.Ep = 20; caster.Ether = 12;
        var abilities = new AbilitiesScreenState(Abilities());
        Assert.True(abilities.Open(Menu(world), 0));

        abilities.Frame(4);
        Assert.True(abilities.Targeting);
        abilities.Frame(1); // to the second member
        abilities.Frame(4);
        Assert.Equal(AbilitiesScreenSound.Used, abilities.Sound);
        Assert.Equal(100, world.Roster.Get(1).Hp); // 50 + 12 * 5, clamped
        // One cast of 8 takes the caster from 20 EP to 12.
        Assert.Equal(12, caster.Ep);
        // The target is full now, so the second cast buzzes and spends no EP.
        abilities.Frame(4);
        Assert.Equal(AbilitiesScreenSound.Buzz, abilities.Sound);
        Assert.Equal(12, caster.Ep);
        abilities.Frame(5);
        abilities.Frame(AbilitiesScreenState.NoInput);
        abilities.Frame(0);
        abilities.Frame(4); // cell 1 is not learned
        // Accepting a cell that has not been learned keeps the screen listing rather than
        // targeting.
        Assert.True(abilities.Listing);
        Assert.False(abilities.Frame(5));
    }

    [Fact]
    public void DeathblowRowsShowCostsProgressOrNothing()
    {
        var catalog = Abilities();
        // Bit 15 of Abilities0 marks deathblow row 0 as learned; row 1 is only progressing,
        // through its requirements.
        var member = new CharacterState(0) { Abilities0 = 0x8000 };
        member.Proficiency[0] = 100;
        member.Proficiency[1] = 16;

        Assert.Equal(new DeathblowRow(DeathblowRowState.Learned, "d", 3, 0), AbilityRules.Row(catalog, member, 0, false));
        // The expected percentages match each requirement's met fraction averaged: (100/100 +
        // 16/40) / 2 = 70, and with 0 of 40 the result is 50.
        Assert.Equal(new DeathblowRow(DeathblowRowState.Learning, "d", -1, 70), AbilityRules.Row(catalog, member, 1, false));
        Assert.Equal(DeathblowRowState.Hidden, AbilityRules.Row(catalog, member, 8, false).State); // advanced rows are off
        member.Proficiency[1] = 0; // an unstarted requirement still counts
        Assert.Equal(new DeathblowRow(DeathblowRowState.Learning, "d", -1, 50), AbilityRules.Row(catalog, member, 1, false));
        member.Proficiency[0] = 40;
        // (40/100 + 0/40) / 2 = 20; with the last argument true the row is hidden and its name
        // empty, but it still carries that progress.
        Assert.Equal(new DeathblowRow(DeathblowRowState.Hidden, "", -1, 20), AbilityRules.Row(catalog, member, 1, true));
    }

    /// <summary>
    /// Seventeen tables of twelve commands that cost nothing, seventeen of four options costing 10
    /// fuel each, then two short name lists.
    /// </summary>
    private static GearMenuCatalog GearMenu() => new(Json(GearJson),
        Json(Rows(17, _ => Rows(12, _ => """{"Name":"g","Description":"","Cost":0}"""))),
        Json(Rows(17, _ => Rows(4, _ => """{"Name":"o","Description":"","Fuel":10,"Party":false}"""))),
        Json("""["a","b","c","d"]"""), Json("""["on","off"]"""));

    // Job 26
    [Fact]
    public void GearScreenBoardsAndLeavesItsGear()
    {
        var world = World(0, 1);
        // Only member 1 holds a Gear, so GearMembers counts one and the Gear screen opens on
        // character 1.
        world.AssignGear(world.Roster.Get(1), 0);
        var menu = Menu(world);
        Assert.Equal(1, menu.GearMembers);
        var gear = new GearScreenState(GearMenu());
        Assert.True(gear.Open(menu));
        Assert.Equal(1, gear.Character.Id);

        Assert.Equal(GearScreenResult.Entered, gear.Press((int)MenuCode.Confirm)); // Equip
        gear.Press((int)MenuCode.Up);
        Assert.Equal(GearOption.Boarding, gear.Option);
        // Each confirm on Boarding toggles Mounted, first on and then off.
        Assert.Equal(GearScreenResult.Boarded, gear.Press((int)MenuCode.Confirm));
        Assert.True(gear.Mounted);
        Assert.Equal(GearScreenResult.Boarded, gear.Press((int)MenuCode.Confirm));
        Assert.False(gear.Mounted);
        // Once GearBodyByte is set, boarding is refused.
        world.GearBodyByte = 1;
        Assert.Equal(GearScreenResult.Refused, gear.Press((int)MenuCode.Confirm));
        Assert.Equal(GearScreenResult.Closed, gear.Press((int)MenuCode.Cancel));
    }

    [Fact]
    public void GearRepairOfAFullGearInTheSecondSlotSpendsNoFuel()
    {
        var world = World(0, 1);
        world.AssignGear(world.Roster.Get(1), 0);
        world.Roster.Get(1).GearCommandFlags = 0x8000; // the repair in row 0 is learned
        var gear = world.Roster.Get(1).Gear;
        // Hp already equals MaxHp, so the repair has nothing to restore; a buzz is expected and
        // the 500 fuel stays untouched.
        gear.MaxHp = gear.Hp = 900; gear.Fuel = 500;
        var abilities = new GearAbilitiesScreenState(GearMenu(), 2);
        Assert.True(abilities.Open(Menu(world), 1));

        abilities.Frame((int)MenuCode.Confirm);
        Assert.True(abilities.Targeting);
        abilities.Frame((int)MenuCode.Confirm);
        Assert.Equal((AbilitiesScreenSound.Buzz, 500L), (abilities.Sound, gear.Fuel));
    }

    // Job 27
    [Fact]
    public void FileScreenOffersTwoOrThreeOptionsAndOnlyChooses()
    {
        var file = new FileScreenState();
        Assert.True(file.Open(Menu(World(0))));
        // Mode 0 offers two options and starts on Copy; mode 6 offers three and starts on Save.
        Assert.Equal((2, FileOption.Copy), (file.Count, file.Option));
        file.Press(3);
        Assert.Equal(FileOption.Delete, file.Option);
        // Choosing closes the screen at once and reports Chosen; nothing else happens.
        Assert.Equal(FileScreenResult.Chosen, file.Press(4));
        Assert.False(file.IsOpen);

        Assert.True(file.Open(Menu(World(0), 6)));
        Assert.Equal((3, FileOption.Save), (file.Count, file.Option));
        Assert.Equal(FileScreenResult.Closed, file.Press(5));
    }

    /// <summary>Merchant 3 stocks item 5 of category 0 at 100 and buys item 5 of category 1 at 40.</summary>
    private static ShopState Shop() => new(new ShopCatalog(Json("""
        {"schema":1,"merchant":3,"stock":[{"item":5,"price":100}],"sales":[{"item":261,"price":40,"allowed":true}]}
        """)));

    // Job 28
    [Fact]
    public void ShopBuysWithinTheGoldAndSellsFromACategory()
    {
        var world = World(0);
        world.Gold = 250;
        // The single item 5 that is sold later; sale row 261 is 1 << 8 | 5, which matches the
        // summary's item 5 of category 1.
        world.Inventory.Categories[1][0] = new ItemStack { Item = 5, Quantity = 1 };
        var shop = Shop();
        // A second Request while the shop is open is refused.
        Assert.True(shop.Request(world, Receipt, 3));
        Assert.False(shop.Request(world, Receipt, 3));

        shop.Press(4, 0); // buy
        // Each code 0 adds one at 100: two fit into 250 gold, but a third would cost 300.
        for (int i = 0; i < 3; i++) shop.Press(0, 0); // the third does not fit the gold
        Assert.Equal(2, shop.Basket[0]);
        // Accept, answer yes with 2, then accept again: 250 - 200 leaves 50 gold and two of item 5
        // are held.
        shop.Press(4, 0);
        shop.Press(2, 0); // yes
        shop.Press(4, 0);
        Assert.Equal((ShopResult.Ok, ShopPage.Main, 50u, 2), (shop.Result, shop.Page, world.Gold, world.Inventory.Quantity(5)));

        // Code 1 moves to Sell; after that, category 1 is picked and its one stack becomes the
        // only sale row.
        shop.Press(1, 0); // sell
        shop.Press(4, 0);
        shop.Press(1, 0); // the weapon category
        shop.Press(4, 0);
        Assert.Equal((ShopPage.Sell, 1), (shop.Page, shop.SaleCount));
        shop.Press(0, 0);
        shop.Press(0, 0); // only one is held
        shop.Press(4, 0);
        shop.Press(2, 0);
        shop.Press(4, 0);
        // One sold at 40 makes 50 + 40 = 90 gold, and the emptied slot becomes default.
        Assert.Equal((ShopResult.Ok, 90u), (shop.Result, world.Gold));
        Assert.Equal(default, world.Inventory.Categories[1][0]);
        Assert.True(shop.Cancel(Receipt));
    }

    [Fact]
    public void ShopPurchaseChecksEveryRowBeforeTakingGold()
    {
        var world = World(0);
        world.Gold = 1000;
        var shop = Shop();
        shop.Request(world, Receipt, 3);
        // 98 held plus 2 bought would make 100, so StackFull is expected before any gold moves.
        world.Inventory.Categories[0][0] = new ItemStack { Item = 5, Quantity = 98 };
        shop.Basket[0] = 2;
        Assert.Equal(ShopResult.StackFull, shop.Purchase());
        // Every slot of category 0 holds some other item, so there is no room for item 5.
        world.Inventory.Categories[0] = Enumerable.Repeat(new ItemStack { Item = 9, Quantity = 1 }, 150).ToArray();
        Assert.Equal(ShopResult.InventoryFull, shop.Purchase());
        // Twenty at 100 is 2000, against 1000 gold.
        shop.Basket[0] = 20;
        Assert.Equal(ShopResult.InsufficientGold, shop.Purchase());
        // None of the failed checks took any gold.
        Assert.Equal(1000u, world.Gold);
        // 9,999,000 plus 99 sold at 40 (3,960) would be 10,002,960; the expected 9,999,999 shows
        // that gold is capped.
        world.Gold = 9_999_000;
        world.Inventory.Categories[1][0] = new ItemStack { Item = 5, Quantity = 99 };
        shop.SelectSaleCategory(1);
        shop.SaleQuantities[0] = 99;
        Assert.Equal(ShopResult.Ok, shop.Sell());
        Assert.Equal(9_999_999u, world.Gold);
    }

    private static GearShopState GearShop(BramezoWorld world)
    {
        // Gives character 0 the Gear 0 it pilots, then opens merchant 2, whose only stock is kind
        // 3, item 4.
        world.AssignGear(world.Roster.Get(0), 0);
        var shop = new GearShopState(new GearEquipmentCatalog(Json(GearJson)), new GearMerchantCatalog(Json("""{"Merchant":2,"Stock":[{"Kind":3,"Item":4}]}""")));
        Assert.True(shop.Request(world, Receipt, 2));
        return shop;
    }

    // Job 29
    [Fact]
    public void GearShopBuysAnAccessoryForItsPilot()
    {
        var world = World(0);
        world.Gold = 1000;
        var shop = GearShop(world);
        Assert.Equal(0, shop.Pilot.Id);

        // Option 2 lists the stock; item 4 is an accessory, priced 300 in GearJson.
        Assert.True(shop.OpenOptions(2));
        Assert.True(shop.OpenList());
        Assert.Equal(new[] { 4 }, shop.List.Items);
        shop.ListPress(0);
        // Cost 300 against 1000 gold leaves 700.
        Assert.Equal((300u, 700u), (shop.List.Cost, shop.List.Left));
        // Accept raises the purchase question; yes (2) and accept then buy the accessory and close
        // the list.
        shop.ListPress(4);
        Assert.Equal(143, shop.Question.Message);
        shop.ListPress(2); // yes
        shop.ListPress(4);
        Assert.Null(shop.List);
        Assert.Equal(700u, world.Gold);
        Assert.Equal(1, world.Inventory.Quantity(0x404));
        // A shop closed while a purchase question is up keeps nothing to confirm afterwards.
        Assert.True(shop.OpenList());
        shop.ListPress(0);
        shop.ListPress(4);
        Assert.True(shop.Finish(Receipt));
        Assert.False(shop.ListPress(4));
        Assert.Equal(700u, world.Gold);
    }

    [Fact]
    public void GearShopRefuelsWhatTheGoldBuysAndRestoresHp()
    {
        var world = World(0);
        world.Gold = 57;
        var shop = GearShop(world);
        var gear = shop.Pilot.Gear;
        // The 1500 missing fuel costs 150, one gold for each ten. The 57 gold only reaches a
        // partial refuel: 500 fuel for 50 gold leaves 7, and Hp is filled up to 300.
        gear.MaxFuel = 2000; gear.Fuel = 500; gear.MaxHp = 300; gear.Hp = 10;
        shop.Move(3);
        shop.OpenOptions(4);

        Assert.True(shop.OpenFuel());
        Assert.Equal((166, 150u), (shop.Question.Message, shop.FuelCost));
        shop.QuestionPress(2);
        shop.QuestionPress(4);
        Assert.Equal(169, shop.Question.Message); // short of gold: a partial refuel
        shop.QuestionPress(2);
        shop.QuestionPress(4);
        Assert.Equal((1000L, 7u, 300L), (gear.Fuel, world.Gold, gear.Hp));
    }

    // Job 30
    [Fact]
    public void PartyOrganiserSwapsWithTheReserveAndCommitsOnFinish()
    {
        var world = World(0, 1, 2);
        // Member 1 may not leave the party.
        world.Roster.Get(1).PartyLocked = true;
        var party = new PartyOrganizationState(Enumerable.Repeat("n", 11).ToArray());
        Assert.True(party.Request(world, Receipt));
        // The reserve lists the characters outside the party, in id order from 3.
        Assert.Equal(new[] { 3, 4, 5 }, party.Reserve[..3].ToArray());

        party.Confirm();
        party.Move(1);
        Assert.Equal(PartyOrganizationResult.Swapped, party.Confirm()); // party 0 with reserve 4
        party.Confirm();
        party.Move(1);
        Assert.Equal(PartyOrganizationResult.Refused, party.Confirm()); // member 1 is locked
        Assert.Equal(PartyOrganizationResult.Released, party.Back());
        Assert.Equal(PartyOrganizationResult.Leave, party.Back());
        // Swaps stay inside the organiser until Finish: the world's party is still 0, 1, 2 here
        // and becomes 4, 1, 2 after.
        Assert.Equal(new[] { 0, 1, 2 }, world.Roster.Active.Select(m => m.Id));

        Assert.True(party.Finish(Receipt));
        Assert.Equal(new[] { 4, 1, 2 }, world.Roster.Active.Select(m => m.Id));
        Assert.False(party.IsOpen);
    }

    // The menus' frames: a semi-transparent quad draws its mask-clear texels opaque under the blend
    [Fact]
    public void SemiTransparentQuadDrawsItsMaskClearTexelsOpaqueUnderTheBlend()
    {
        var overlay = new Overlay();
        var presenter = new PortableMenuFramePresenter(overlay, "menu") { Vram = new Disc.PsxVram() };
        // A flat textured quad, 8 pixels square, on a 16-bit page at blend mode 3 (a quarter added).
        presenter.Present([new Menu.MenuPacket(0x2E808080, 0, 0, 8, 0x0160_0007, 8 << 16, 0x0700, 8 << 16 | 8, 0x0707)]);
        // One packet gives two quads: the first is drawn Normal with all-white vertex colours and
        // the second is drawn Add.
        var quads = overlay.Layers["menu"].Commands.OfType<OverlayQuadCommand>().ToArray();
        Assert.Equal([OverlayBlend.Normal, OverlayBlend.Add], quads.Select(quad => quad.Blend));
        Assert.All(quads[0].Colours, colour => Assert.Equal(System.Numerics.Vector4.One, colour));
    }

    /// <summary>
    /// Keeps each layer under its id, so tests can see what was set and cleared; every other
    /// overlay call does nothing.
    /// </summary>
    private sealed class Overlay : IScreenOverlay
    {
        public readonly Dictionary<string, OverlayLayer> Layers = [];
        public void SetDefocusQuads(float virtualWidth, float virtualHeight, IReadOnlyList<OverlayQuad> quads) { }
        public void ClearDefocusQuads() { }
        public void SetBitmapGlyphs(string atlasId, RasterImage atlas, float virtualWidth, float virtualHeight, IReadOnlyList<OverlayGlyph> glyphs, Rgba32? outlineColour = null) { }
        public void ClearBitmapGlyphs() { }
        public void SetFade(Rgba32 color, float alpha) { }
        public void ClearFade() { }
        public void SetCircles(IReadOnlyList<OverlayCircle> circles) { }
        public void ClearCircles() { }
        public void SetLayer(string layerId, OverlayLayer layer) => Layers[layerId] = layer;
        public void ClearLayer(string layerId) => Layers.Remove(layerId);
    }

    // Job 31
    [Fact]
    public void NameEntryTypesAndEntersANameIntoEverySlotOfItsTarget()
    {
        var world = World(0);
        // Thirty-one names, N0 to N30; entry 0 writes into slots 0 and 20, holds up to 9
        // characters and starts from N0.
        var state = new NameEntryState(Json($$"""
            {"Names":{{Rows(31, i => $"\"N{i}\"")}},"Entries":[{"Index":0,"Slots":[0,20],"MaxLength":9,"Default":"N0"}]}
            """));
        Assert.True(state.Request(world, Receipt, 0));
        Assert.Equal("N0", state.Text.ToString());
        var overlay = new Overlay();
        var menu = new PortableNameEntryMenu(overlay);
        bool closed = false;
        // OpenDisc adds the name_entry layer and calls the callback when the menu closes.
        Assert.True(menu.OpenDisc(state, Receipt, () => closed = true));
        Assert.True(overlay.Layers.ContainsKey("name_entry"));

        // Two cancels erase both characters of N0, so End on the empty text gives Empty and '!' is
        // Invalid.
        menu.HandleInputAction("ui_cancel");
        menu.HandleInputAction("ui_cancel");
        Assert.Equal(NameEntryResult.Empty, menu.End());
        Assert.Equal(NameEntryResult.Invalid, menu.Type('!'));
        menu.HandleInputAction("ui_right"); // from the end slot round to 'A'
        menu.HandleInputAction("ui_accept");
        Assert.Equal(NameEntryResult.Typed, menu.Type(' '));
        menu.HandleInputAction("ui_left");
        menu.HandleInputAction("ui_accept"); // the end slot

        Assert.True(closed);
        Assert.False(state.IsOpen);
        // The entered name "A" lands in both slots of the entry, and the layer is removed.
        Assert.Equal(("A", "A"), (world.Names.Entered(0), world.Names.Entered(20)));
        Assert.False(overlay.Layers.ContainsKey("name_entry"));
    }
}
