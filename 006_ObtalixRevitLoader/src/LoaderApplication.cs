/*
 * Starts the OBTALIX add-in inside Revit while keeping its own work small. At startup it first
 * applies any pending update in its own folder. It then creates the real add-in from a type name
 * through IsolatedContext and lets that instance run its own OnStartup. Only when that returns
 * Succeeded does it build the ribbon tab. Every button is bound to a proxy command class in this
 * loader assembly, and every icon is fetched by reflection from the created instance. On any
 * failure AppUpdate is asked to mark a rollback, and the created instance is kept so OnShutdown
 * can forward to it.
 */
using System;
using System.IO;
using System.Runtime.Loader;
using Autodesk.Revit.UI;

namespace Obtalix.Revit.Loader;

/// <summary>
/// ตัว add-in ที่เสียบเข้า Revit — บางอย่างที่สุด หน้าที่คือ
/// จัด ribbon ให้ครบตามความสามารถ แล้วปล่อยลำดับที่เหลือให้กระบอกอ่านเอง
/// อัปเกรด = ปิด Revit เอาไฟล์ใหม่ทับ เปิดใหม่เห็นทันที
/// </summary>
public sealed class LoaderApplication : IExternalApplication
{
    /// <summary>
    /// One constant serves as the tab name, as the tab argument of every CreateRibbonPanel call,
    /// and as the title of the failure dialog. Changing it renames all three at once.
    /// </summary>
    private const string TabName = "OBTALIX";
    /// <summary>
    /// Stays null until the instance is created and cast. It is assigned before the inner OnStartup
    /// runs, so it is still set when that startup returns a non-success result or throws.
    /// OnShutdown therefore forwards to it in those cases too.
    /// </summary>
    private IExternalApplication? _app;

    /// <summary>
    /// The steps run in this order: apply the pending update, create the add-in, run its startup,
    /// then build the ribbon. ApplyPending sits outside the try, so the dialog and rollback marking
    /// below cover only the steps after it.
    /// </summary>
    public Result OnStartup(UIControlledApplication application)
    {
        // The directory comes from the loader's own file location and falls back to an empty
        // string when none can be derived. This means both AppUpdate calls always get a non-null
        // path.
        var loaderDir = Path.GetDirectoryName(typeof(LoaderApplication).Assembly.Location) ?? string.Empty;

        // อัปเดตที่ค้างไว้ → สลับก่อนโหลด จะได้ไม่ต้องล็อกแล้วค่อยทับ
        AppUpdate.ApplyPending(loaderDir);

        // The try covers creation, the inner startup and the whole ribbon build. An exception from
        // any of them ends in the catch below with Result.Failed.
        try
        {
            // The add-in is named only by its full type name as a string. If the created object
            // does not implement IExternalApplication, the cast throws InvalidCastException, the
            // catch returns Failed, and _app stays null.
            _app = (IExternalApplication)IsolatedContext.CreateInstance("Obtalix.Revit.App.Application");
            // The isolated add-in gets the same UIControlledApplication and does its own startup.
            // The ribbon is built only after this returns Succeeded, so a failed start never
            // leaves a half-filled OBTALIX tab behind.
            var result = _app.OnStartup(application);
            // Any result other than Succeeded, such as Failed or Cancelled, goes back to Revit
            // unchanged. This branch shows no dialog of its own.
            if (result != Result.Succeeded)
            {
                // Here the return value of MarkRollbackIfJustUpdated is not used. The rollback
                // flag is set the same way as in the catch, but no hint is shown to the user.
                AppUpdate.MarkRollbackIfJustUpdated(loaderDir);
                return result;
            }
            // The inner add-in has already started when this runs. If BuildRibbon throws, for
            // example because the tab name is taken, the catch still reports a failed start and
            // may mark a rollback.
            BuildRibbon(application, _app);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // เพิ่งอัปเดตแล้วเปิดไม่ติด → ตี flag ให้เปิด Revit ครั้งถัดไปย้อนเป็นรุ่นเดิมเอง
            var rolled = AppUpdate.MarkRollbackIfJustUpdated(loaderDir);
            // The rollback hint is appended only when MarkRollbackIfJustUpdated returns true.
            // Otherwise the dialog ends right after the exception message.
            var hint = rolled
                ? "\n\nรุ่นใหม่ที่เพิ่งติดตั้งเปิดไม่สำเร็จ — เปิด Revit ครั้งถัดไปจะกลับเป็นรุ่นเดิมให้เอง"
                : string.Empty;
            // Only ex.Message is shown, with no inner exception or stack trace, under the tab name
            // as the dialog title.
            TaskDialog.Show(TabName, "โหลด OBTALIX Add-in ไม่สำเร็จ\n\n" + ex.Message + hint);
            return Result.Failed;
        }
    }

    /// <summary>
    /// Forwards to the created add-in whenever _app is set. When creation never succeeded, it
    /// reports Succeeded without doing anything.
    /// </summary>
    public Result OnShutdown(UIControlledApplication application) =>
        _app?.OnShutdown(application) ?? Result.Succeeded;

    /// <summary>
    /// Builds the whole OBTALIX tab in one pass. Panels appear left to right in the order they are
    /// created here, so moving a block moves that panel on the ribbon. CreateRibbonTab throws if a
    /// tab with this name already exists, and the catch in OnStartup turns that into a failed
    /// start.
    /// </summary>
    private static void BuildRibbon(UIControlledApplication application, IExternalApplication app)
    {
        // The tab must exist before any panel is added, because every CreateRibbonPanel call below
        // looks the tab up by TabName.
        application.CreateRibbonTab(TabName);
        // This path is what Revit uses to load each button's command class. The proxies are
        // therefore looked up by full name in the loader assembly, not in the isolated add-in.
        var loaderPath = typeof(LoaderApplication).Assembly.Location;

        // The local helper captures loaderPath and app. Each call pairs a proxy type with one icon
        // key that is requested twice. For example, the key "SitePlan" gives RibbonImage(app,
        // "SitePlan", 32) for LargeImage and RibbonImage(app, "SitePlan", 16) for Image. Either
        // may be null, which leaves the button without that picture.
        PushButtonData Button(string name, string text, Type proxy, string icon, string toolTip) =>
            new(name, text, loaderPath, proxy.FullName)
            {
                ToolTip = toolTip,
                LargeImage = RibbonImage(app, icon, 32),
                Image = RibbonImage(app, icon, 16)
            };

        // โครงการ(Project Information) — วางแรกสุด: เปิดเมื่อใดก็เจอข้อมูลหัวโครงการที่นี่
        var project = application.CreateRibbonPanel(TabName, "โครงการ(Project Information)");
        // This is the first button of the first panel, so it sits at the far left of the tab. The
        // icon key "ProjectInfo" matches the proxy's name.
        project.AddItem(Button("ObtalixProjectInfo", "ข้อมูลโครงการ",
            typeof(Commands.ProjectInfoCommandProxy), "ProjectInfo",
            "กรอกและแก้ข้อมูลหัวโครงการ แล้วสะท้อนลงพารามิเตอร์ที่ titleblock อ่าน"));
        // The icon key "Library" is reused later by the UniFormat and Assembly Code buttons, so
        // these three buttons show the same picture.
        project.AddItem(Button("ObtalixProjectLibrary", "คลังโครงการ",
            typeof(Commands.ProjectLibraryCommandProxy), "Library",
            "เลือกโครงการที่เคยบันทึกไว้มาใช้กับไฟล์นี้ หรือแก้ไขข้อมูลโครงการในคลัง"));

        // ทั่วไป(General)
        var general = application.CreateRibbonPanel(TabName, "ทั่วไป(General)");
        // AddItem returns a general RibbonItem, and the as-cast turns it into a PulldownButton or
        // null. The menu's own icons are fetched separately from its children's icons, here under
        // the same "GridLevel" key as its first child.
        var gridLevel = general.AddItem(new PulldownButtonData(
            "ObtalixGridLevelMenu", "Grid&Level")
        {
            ToolTip = "สร้างกริดและระดับจากตาราง · คัดลอกจากไฟล์ลิงก์",
            LargeImage = RibbonImage(app, "GridLevel", 32),
            Image = RibbonImage(app, "GridLevel", 16)
        }) as PulldownButton;
        // If the cast gives null, all three child buttons are skipped and no error is raised. The
        // same guard pattern repeats for every pulldown below.
        if (gridLevel is not null)
        {
            // Children appear in the menu in the order they are added: Create, then Copy, then
            // Hide.
            gridLevel.AddPushButton(Button("ObtalixGridLevel", "Create Grid&Level",
                typeof(Commands.GridLevelCommandProxy), "GridLevel",
                "สร้างและแก้กริดกับระดับแบบ Structural Axis ของ Robot — เปิดมาพร้อมของในไฟล์ ชื่อที่มีอยู่จะถูกย้าย ไม่สร้างซ้ำ"));
            // Both the button name and the icon key differ from the first child's, even though the
            // label differs only by its first word.
            gridLevel.AddPushButton(Button("ObtalixCopyGridLevel", "Copy Grid&Level",
                typeof(Commands.CopyGridLevelCommandProxy), "CopyGridLevel",
                "คัดลอกกริดและระดับจากไฟล์ลิงก์ — แถบลอย: เลือกลิงก์ · คลิกทีละเส้น · Finish = คัดลอก · ชื่อซ้ำย้ายของเดิมให้ตรง"));
            // This is the last entry of the Grid&Level menu, bound to
            // HideGridLevelLinkCommandProxy.
            gridLevel.AddPushButton(Button("ObtalixHideGridLevelLink", "Hide Grid&Level Link",
                typeof(Commands.HideGridLevelLinkCommandProxy), "HideGridLevelLink",
                "ซ่อนกริดและเส้นระดับของไฟล์ลิงก์ทีละวิว — แทนการปิดใน VV › Revit Links · ไม่ติ๊ก = แสดงกลับ"));
        }
        // The label has no line break, so it shows on one line. The labels with "\n" further down
        // split across two lines on the large button.
        general.AddItem(Button("ObtalixSitePlan", "ผังบริเวณ",
            typeof(Commands.SitePlanCommandProxy), "SitePlan",
            "เลือก Property Line ที่วาดตามรูปโฉนด แล้วปรับสเกลให้ได้เนื้อที่ตามโฉนด (ไร่-งาน-ตารางวา หรือ ตร.ม.) พร้อมป้ายเนื้อที่และความยาวแต่ละด้าน"));
        // The "\n" in the text makes the large button show its label as two lines.
        general.AddItem(Button("ObtalixVicinityMap", "แผนที่\nโดยสังเขป",
            typeof(Commands.VicinityMapCommandProxy), "VicinityMap",
            "วาดแผนที่โดยสังเขปตามภาพอ้างอิง: ถนนหลัก ซอย แม่น้ำ สะพาน วัด สถานที่ และหมุดโครงการ — คลิกในวิวแล้วได้ของจริงทันที แก้ชื่อ/ย้าย/ลบได้ ถนนที่ตัดกันรวมเป็นพื้นเดียว"));

        // สถาปัตย์(Architecture)
        var architecture = application.CreateRibbonPanel(TabName, "สถาปัตย์(Architecture)");
        // The menu takes the "WallJoin" icon, which belongs to its second child rather than to the
        // first child, WallTie.
        var wallMenu = architecture.AddItem(new PulldownButtonData(
            "ObtalixWallMenu", "Wall\n(ผนัง)")
        {
            ToolTip = "ผนัง: เอ็นผนัง Wall Lintel (คานทับหลัง · เสาเอ็น) · Wall Join (Join ผนังที่ประกบผนังที่มีช่องเปิด) · Wall Cornice (บัวรอบประตูหน้าต่าง) · Wall Sweep (บัวรอบอาคาร)",
            LargeImage = RibbonImage(app, "WallJoin", 32),
            Image = RibbonImage(app, "WallJoin", 16)
        }) as PulldownButton;
        // If the cast gives null, the four wall buttons are not added.
        if (wallMenu is not null)
        {
            // The Thai label wraps the English name "Wall Lintel", while the icon key and proxy
            // use "WallTie".
            wallMenu.AddPushButton(Button("ObtalixWallTie", "เอ็นผนัง(Wall Lintel)",
                typeof(Commands.WallTieCommandProxy), "WallTie",
                "คานทับหลังและคานใต้หน้าต่างในผนัง ตามรูปแบบมาตรฐานไทย — แถบลอย: เลือกผนัง (คลิก · Ctrl+คลิก · ลากคลุม) ดูตัวอย่างสีเขียวบนผนังจริง แล้วสร้างทีเดียว · เอ็นตัดผนัง (ปริมาณไม่นับซ้ำ) · ปุ่มตาในแผงข้าง = แสดงเฉพาะผนังนั้น · Ctrl+Z ย้อนได้ทั้งชุด"));
            // Its icon is the same "WallJoin" image that the menu itself shows.
            wallMenu.AddPushButton(Button("ObtalixWallJoin", "Wall Join(Join ผนังประกบ)",
                typeof(Commands.WallJoinCommandProxy), "WallJoin",
                "Join ผนังที่ประกบผนังที่มีประตู/หน้าต่าง (เช่น ปูนฉาบ · ก่ออิฐ · ปูนฉาบ ที่สร้างแยกกัน) ให้ช่องเปิดเจาะทะลุทุกชั้น — แถบลอย: เลือกผนัง (ลากคลุม) · ห่างไม่เกิน 15 mm (ตั้งได้) · ดูสีบนแบบ น้ำเงิน = ผนังมีช่องเปิด เขียว = ผนังประกบ · Join ทีเดียว · Ctrl+Z ย้อนได้ทั้งชุด"));
            // Cornice and Sweep are the last two wall entries, in that order.
            wallMenu.AddPushButton(Button("ObtalixWallCornice", "Wall Cornice(บัวผนัง)",
                typeof(Commands.WallCorniceCommandProxy), "WallCornice",
                "บัวรอบประตูหน้าต่างจาก Structural Framing ในไฟล์ — แถบลอย: คลิกผิวผนังด้านที่จะติดบัว · ขนาดบัว = Type ของ Framing · Offset ชิดกรอบ | 50 | 100 | อื่นๆ · รอบด้าน (หน้าต่าง 4 · ประตู 3) | เฉพาะบน · มุมชน Join Geometry · ตัวอย่างสีส้มบนผนัง · Ctrl+Z ย้อนได้ทั้งชุด"));
            // This is the final child of the wall menu.
            wallMenu.AddPushButton(Button("ObtalixWallSweep", "Wall Sweep(บัวรอบอาคาร)",
                typeof(Commands.WallSweepCommandProxy), "WallSweep",
                "บัวคาดรอบอาคารจาก Structural Framing ในไฟล์ — แถบลอย: แนวนอน (เลือกผิวผนังหลายผนัง · ขอบล่างบัว = ระดับ + สูง · เว้นช่องเปิด · มุมอาคารชน + Join) | แนวตั้ง (คลิกจุดบนผิว · จากระดับ + สูง ถึงยอดผนัง) · ขนาดบัว = Type ของ Framing · ตัวอย่างสีส้มบนผนัง · Ctrl+Z ย้อนได้ทั้งชุด"));
        }
        // This button stands directly on the panel between the Wall and Roof menus, which fixes
        // its position on the ribbon.
        architecture.AddItem(Button("ObtalixCeilingBorder", "Ceiling\nBorder",
            typeof(Commands.CeilingBorderCommandProxy), "CeilingBorder",
            "บัวฝ้าเพดาน (บัวมอบฝ้า) จาก Structural Framing ในไฟล์ — แถบลอย: เลือกฝ้า (คลิก · ลากคลุม หลายบาน) · บัวตามขอบฝ้า ผิวนอกเสมอขอบ ยื่นเข้าห้อง · ขอบบนชิดใต้ฝ้าแต่ละบาน · ขอบนอก | + ช่องในฝ้า · มุมห้องชน + Join · ตัวอย่างสีส้ม · Ctrl+Z ย้อนได้ทั้งชุด"));
        // This menu's internal name is ObtalixArchRoofMenu, which keeps it apart from
        // ObtalixRoofMenu in the Structure panel. Both menus are labelled Roof, so only the
        // internal names tell them apart.
        var roofMenu = architecture.AddItem(new PulldownButtonData(
            "ObtalixArchRoofMenu", "Roof\n(หลังคา)")
        {
            ToolTip = "หลังคา: Quick Roof (คลิกหลังคาทั้งชิ้น → แผ่น + ครอบอัตโนมัติ) · Roof Border (ครอบขอบหลังคาจาก Structural Framing) · Roof Covering (ครอบสันหลังคา สันบน · ตะเข้ · ขอบจั่ว ทีละชิ้น) · Roof Panel (แผ่นหลังคา/พื้น/ผนัง บนผิวที่คลิก)",
            LargeImage = RibbonImage(app, "QuickRoof", 32),
            Image = RibbonImage(app, "QuickRoof", 16)
        }) as PulldownButton;
        // If the cast gives null, all four roof entries are skipped.
        if (roofMenu is not null)
        {
            // The first roof child shares the "QuickRoof" icon with its menu.
            roofMenu.AddPushButton(Button("ObtalixQuickRoof", "Quick Roof(หลังคาอัตโนมัติ)",
                typeof(Commands.QuickRoofCommandProxy), "QuickRoof",
                "คลิกหลังคาทั้งชิ้นแล้วสร้างแผ่นหลังคาและครอบอัตโนมัติ — แถบลอย: เลือกหลังคา (หลายหลัง) · สร้าง · แผงขวา: แผ่น + ระยะ U × V · ครอบ Offset · ยาวไม่เกิน · แฟมิลี่ 5 ตำแหน่ง · ทุกผืนบนได้แผ่น (ผิวล่างกระเบื้อง = ผิวล่างหลังคา) · สันบน ตะเข้ ขอบจั่ว ได้ครอบ · ของเดิมที่ add-in สร้างถูกแทนที่ ครอบที่วางเองข้าม · Ctrl+Z ย้อนได้ทั้งชุด"));
            // The menu order is Quick Roof, Panel, Covering, Border. This differs from the order
            // listed in the menu tooltip.
            roofMenu.AddPushButton(Button("ObtalixRoofPanel", "Roof Panel(แผ่นหลังคา)",
                typeof(Commands.RoofPanelCommandProxy), "RoofPanel",
                "แผ่นหลังคา/พื้น/ผนัง ด้วยแผ่น Curtain Panel แบบ Pattern ในไฟล์ (เช่นกระเบื้อง) — แถบลอย: คลิกผิวที่จะวางแผ่น (หลายผิว) · แผงขวา: แผ่นและระยะ U × V แยกหลังคา · พื้น · ผนัง · สร้าง Mass ให้ 1 ตัวต่อชิ้น แบ่งผิวกึ่งกลางผืน แถวขนานชายคา ตัดแผ่นที่ขอบ · คลิกผิวเพิ่มของชิ้นเดิม = เพิ่มใน Mass เดิม · นับแผ่นใน Schedule ได้ · Ctrl+Z ย้อนได้ทั้งชุด"));
            // The proxy is RoofCoveringCommandProxy, with the same key used for the icon.
            roofMenu.AddPushButton(Button("ObtalixRoofCovering", "Roof Covering(ครอบสันหลังคา)",
                typeof(Commands.RoofCoveringCommandProxy), "RoofCovering",
                "ครอบสันหลังคาทีละชิ้นด้วยแฟมิลี่ครอบในไฟล์ (Generic Model Adaptive 2 จุด) — แถบลอย: เลือกหลังคา (หลายหลัง) · สันบน · ตะเข้ · ขอบจั่ว · แต่ละสันแบ่งเท่ากัน ยาวไม่เกิน 330 มม. · ปลายตะเข้ = หางมน · ปลายสัน/จั่ว = ปิดจั่ว · จุดบรรจบ = ครอบ 3/4 ทาง · สันที่มีครอบแล้วข้าม · ตารางจำนวนชิ้นและความยาว · ตัวอย่างสี · Ctrl+Z ย้อนได้ทั้งชุด"));
            // This is the last entry of the architecture roof menu.
            roofMenu.AddPushButton(Button("ObtalixRoofBorder", "Roof Border(ครอบขอบหลังคา)",
                typeof(Commands.RoofBorderCommandProxy), "RoofBorder",
                "ครอบหลังคาจาก Structural Framing ในไฟล์ — แถบลอย: เลือกหลังคา (Footprint · หลายหลัง) · ครอบทุกขอบยกเว้นชายคา (ขอบที่กำหนด Slope) · วางบนผิวหลังคาตาม Slope หน้าตัดหันออกนอก · มุม: ขอบบนวิ่งครอบทับ ขอบจั่วหยุดใต้ + Join · ตัวอย่างสีส้ม · Ctrl+Z ย้อนได้ทั้งชุด"));
        }
        // This menu is built with a single child, so opening it shows one entry.
        var counterMenu = architecture.AddItem(new PulldownButtonData(
            "ObtalixCounterMenu", "Counter\n(เคาน์เตอร์)")
        {
            ToolTip = "เคาน์เตอร์ · เฟอร์นิเจอร์บิวท์อิน: Kitchen Builder (ชุดครัว ตรง · L · U)",
            LargeImage = RibbonImage(app, "Counter", 32),
            Image = RibbonImage(app, "Counter", 16)
        }) as PulldownButton;
        // If the cast gives null, the Kitchen Builder button is skipped.
        if (counterMenu is not null)
        {
            // The button name "ObtalixCounter" and icon "Counter" match the menu's icon key.
            counterMenu.AddPushButton(Button("ObtalixCounter", "Kitchen Builder(ชุดครัว)",
                typeof(Commands.CounterCommandProxy), "Counter",
                "ชุดครัว ตรง · L · U ในหน้าต่าง 3 มิติ: ตั้งด้าน A/B/C · ตู้ล่าง ตู้บน ท็อป · ตู้สำเร็จ (Casework ตู้ละชิ้น) หรือ ก่ออิฐ (พื้นฐาน + ผนังกั้นช่อง + ท็อป) · จัดตู้อัตโนมัติ (ตู้มุม · แผ่นปิดช่อง 20–100 มม. · ช่องที่เหลือแจ้งเตือน) · คลิกตู้ในภาพ 3D/แปลน/รูปด้าน แล้วแก้ชนิด ขนาด ล็อก วัสดุ คัดลอก ลบ · เปิด/บันทึกแบบ · สร้าง = ขอบเขตชุดครัวเส้นประตามเมาส์ในแปลน (Space หมุน · F กลับด้าน) คลิกวาง · Ctrl+Z ย้อนได้ทั้งชุด"));
        }

        // โครงสร้าง(Structure)
        var structure = application.CreateRibbonPanel(TabName, "โครงสร้าง(Structure)");
        // The proxy class has a "Bar" suffix that the button name and icon key lack, so searching
        // for the button name alone will not find the command class.
        structure.AddItem(Button("ObtalixQuickStructure", "Quick\nStructure",
            typeof(Commands.QuickStructureBarCommandProxy), "QuickStructure",
            "ด่วนโครงสร้างแบบแถบลอย: คลิก/ลากกรอบเลือกเส้นกริดในวิว (คลิกซ้ำ = เอาออก) · ชี้กริด = เห็นสิ่งที่จะเพิ่ม · ฐานราก เสา คาน เป็นกล่องสีในวิว · ชั้นและชนิดตั้งในแผงขวา · ผิวบนฐานรากที่ Level ต่ำสุด · Finish · Cancel · สร้าง · Ctrl+Z ย้อนได้ทั้งชุด"));
        // This is the first pulldown in the Structure panel. It sits right after Quick Structure.
        var floorMenu = structure.AddItem(new PulldownButtonData(
            "ObtalixFloorMenu", "Floor\n(พื้น)")
        {
            ToolTip = "พื้นโครงสร้าง: Floor Slab (พื้นหล่อในที่) · Precast Slab (แผ่นพื้นสำเร็จ) · Topping (คอนกรีตทับหน้า) เลือกพื้นที่ในช่องที่มีคานล้อม",
            LargeImage = RibbonImage(app, "FloorSlab", 32),
            Image = RibbonImage(app, "FloorSlab", 16)
        }) as PulldownButton;
        // If the cast gives null, the three floor entries are skipped.
        if (floorMenu is not null)
        {
            // The icon key "FloorSlab" is also the menu icon.
            floorMenu.AddPushButton(Button("ObtalixFloorSlab", "Floor Slab(พื้นหล่อในที่)",
                typeof(Commands.FloorSlabCommandProxy), "FloorSlab",
                "ในแปลน เลือกพื้นที่ในช่องที่มีคานล้อมรอบ (คลิกซ้ำ = เอาออก) ดูพื้นสีฟ้าก่อน แล้วกดสร้าง — ขอบด้านในคาน (เริ่มต้น) · กึ่งกลาง · ด้านนอก · ผิวบนเสมอผิวบนคานหรือจาก Level ลดได้ · Tag หรือ Span Direction · Analytical Panel · ช่องที่มีพื้นแล้วหรือทับกันข้าม · Ctrl+Z ย้อนได้ทั้งชุด"));
            // The second floor entry is bound to PrecastSlabCommandProxy.
            floorMenu.AddPushButton(Button("ObtalixPrecastSlab", "Precast Slab(แผ่นพื้นสำเร็จ)",
                typeof(Commands.PrecastSlabCommandProxy), "PrecastSlab",
                "จิ้มในช่องคานสี่เหลี่ยม เรียงแผ่นพื้นสำเร็จ (Structural Framing ทีละแผ่น) ตามทิศพาด — อัตโนมัติตามช่วงสั้น · X · Y · จิ้มสองจุด · ⇄ สลับทิศรายช่อง · วางบนคานต้น/ปลาย 50 มม. · ท้องแผ่นเสมอผิวบนคาน · แสดงช่องเหลือริม ไม่ย่อแผ่น · Tag ทีละแผ่น · Ctrl+Z ย้อนได้ทั้งชุด"));
            // This is the third and last floor entry.
            floorMenu.AddPushButton(Button("ObtalixTopping", "Topping(คอนกรีตทับหน้า)",
                typeof(Commands.ToppingCommandProxy), "Topping",
                "เลือกช่องที่มีแผ่นพื้นสำเร็จ (คลิก · ลากกรอบ · ทุกช่องที่มีแผ่น) เทคอนกรีตทับหน้าหนา 50 · 75 · 100 มม. ถึงขอบนอกคาน (ช่องติดกันชนที่กึ่งกลางคาน) · ผิวล่างบนผิวแผ่น · ขอบพื้น Slab Edge สูงเท่าแผ่น × 100 มม. รอบนอก · Ctrl+Z ย้อนได้ทั้งชุด"));
        }
        // The variable is roofMenu2 only because roofMenu is already used in this method for the
        // architecture menu.
        var roofMenu2 = structure.AddItem(new PulldownButtonData(
            "ObtalixRoofMenu", "Roof\n(หลังคา)")
        {
            ToolTip = "โครงหลังคา: Roof Structure (โครงหลังคา) — จาก Roof ที่เลือกและเสาที่รองรับ",
            LargeImage = RibbonImage(app, "RoofStructure", 32),
            Image = RibbonImage(app, "RoofStructure", 16)
        }) as PulldownButton;
        // If the cast gives null, the Roof Structure button is skipped, leaving an empty menu.
        if (roofMenu2 is not null)
        {
            // The proxy carries the same "Bar" suffix as the Quick Structure proxy, while the icon
            // key does not.
            roofMenu2.AddPushButton(Button("ObtalixRoofStructure", "Roof Structure(โครงหลังคา)",
                typeof(Commands.RoofStructureBarCommandProxy), "RoofStructure",
                "โครงหลังคาแบบแถบลอย: คลิก Roof แล้วคลิก/ลากกรอบเสา คาน ผนังที่รองรับ (คลิกซ้ำ = เอาออก) · ชี้ = เห็นโครงก่อน · โครงเป็นกล่องสีตามชนิดในวิว Roof โปร่ง · เพลทหัวเสา · อะเส · ดั้ง · อกไก่ · ตะเข้ · แผ่นรางน้ำ · จันทัน · แป ตั้งในตารางแผงขวา · Finish · Cancel · สร้าง · Ctrl+Z ย้อนได้ทั้งชุด"));
        }
        // The remaining Structure buttons go straight onto the panel, left to right: Framing,
        // Truss Builder, Truss Column, Section Profile.
        structure.AddItem(Button("ObtalixFramingStructure", "Framing\nStructure",
            typeof(Commands.FramingStructureCommandProxy), "FramingStructure",
            "โครงผนังเบา · โครงฝ้า · โครงพื้น · โครงหลังคา เป็น Structural Framing — คลิกผนัง/พื้น/ฝ้า/หลังคา (หลายชิ้น) → หน้าต่าง: 01 แนวตั้ง · 02 แนวนอน (ระยะห่าง · เริ่มจากขอบ/กึ่งกลาง) · 03 กรอบรอบขอบ · 04 รอบช่องเปิด · ทุกส่วนเลือกหน้าตัด (Rectangular กว้าง × ลึก หรือ Framing ในไฟล์) และ Offset ของตัวเอง · ภาพ 2D|3D · ค่าจำแยกชนิด · สร้างซ้ำ = แทนโครงเดิม · Ctrl+Z ย้อนได้ทั้งชุด"));
        // The icon key "TrussBuilder" matches the proxy name.
        structure.AddItem(Button("ObtalixTrussBuilder", "Truss\nBuilder",
            typeof(Commands.TrussBuilderCommandProxy), "TrussBuilder",
            "สร้างโครงถักเหล็กเป็น Structural Framing แยกชิ้น — 13 แบบ Howe · Pratt · Warren · Fink · Scissors · Bowstring · King Post · Gable · Hip · Mono · Arch · Parallel · Flat · รูปตัด Simple · Triangle · Rectangle · ตั้งช่วงพาด ความสูง จำนวนช่อง หน้าตัดคอร์ด/ตั้ง/ทแยงจากคลังหน้าตัด · วางด้วยคลิก 2 จุด หรือเลือกเสา/คานรองรับ + วางซ้ำ · ภาพ ELEVATION · PLAN · 3D · บันทึกมาตรฐาน · แต่ละโครงเป็น Assembly · Ctrl+Z ย้อนได้ทั้งชุด"));
        // Truss Column follows Truss Builder on the panel.
        structure.AddItem(Button("ObtalixTrussColumn", "Truss\nColumn",
            typeof(Commands.TrussColumnCommandProxy), "TrussColumn",
            "สร้างเสาโครงถักเหล็กเป็น Structural Framing แยกชิ้น — รูปตัด Simple 2 ขา · Triangle 3 ขา · Rectangle 4 ขา · กว้าง × ลึก · มุมหมุน · Diagonal Web Zigzag/Cross · ขั้นบันได ไม่มี/Stepped/Stepped+Cross ทุกด้านเหมือนกัน · Level ล่าง/บน + ระยะยื่นขาบน/ล่าง · หน้าตัดขา/ตัวยึดจากคลังหน้าตัด · วางด้วยคลิกจุดในแปลน หรือตามเสาเดิม (เก็บเสาเดิมไว้) · ภาพ ELEVATION · SECTION · PLAN · 3D · บันทึกมาตรฐาน · แต่ละต้นเป็น Assembly · Ctrl+Z ย้อนได้ทั้งชุด"));
        // This is the last item of the Structure panel.
        structure.AddItem(Button("ObtalixSectionProfile", "Section\nProfile",
            typeof(Commands.SectionProfileCommandProxy), "SectionProfile",
            "คลังหน้าตัด: เลือก Type ที่ใช้จริงในโปรเจกต์ — เสา · คาน/เหล็กรูปพรรณ · พื้น · ฐานราก ตาม Category ของ Revit · ติ๊ก = โหลดเข้าไฟล์ + แสดงในช่องเลือกของทุกคำสั่ง (Roof Structure ฯลฯ) · เอาติ๊กออก = ซ่อน (Type ที่ใช้ในโมเดลไม่ถูกลบ) · เก็บต่อโปรเจกต์ + ชุดตั้งต้น"));

        // เหล็กเสริม(Reinforcement)
        var reinforcement = application.CreateRibbonPanel(TabName, "เหล็กเสริม(Reinforcement)");
        // This is the first item of the Reinforcement panel. Its label puts the Thai word first
        // and the English word in brackets on the second line.
        var footingMenu = reinforcement.AddItem(new PulldownButtonData(
            "ObtalixFootingMenu", "ฐานราก\n(Footing)")
        {
            ToolTip = "เหล็กเสริมฐานราก (Rebar ในฐานรากของ Revit): ฐานสี่เหลี่ยม · ฐานสามเหลี่ยม — เหล็กล่าง · เหล็กบน · รัดรอบ · ตะแกรงกลางความลึก · ตะแกรงบนหัวเข็ม",
            LargeImage = RibbonImage(app, "FootingRebar", 32),
            Image = RibbonImage(app, "FootingRebar", 16)
        }) as PulldownButton;
        // If the cast gives null, both footing entries are skipped.
        if (footingMenu is not null)
        {
            // The button name ends in "Rebar", but the proxy and icon key both use
            // "FootingRectangular". Anything that looks the button up by name must use
            // "ObtalixFootingRebar".
            footingMenu.AddPushButton(Button("ObtalixFootingRebar", "Rectangular Footing (ฐานรากสี่เหลี่ยม)",
                typeof(Commands.FootingRectangularCommandProxy), "FootingRectangular",
                "ฐานรากสี่เหลี่ยม (ฐานแผ่น · เข็ม 1–9 ต้น): กดคำสั่ง → หน้าต่าง (ชนิด F1 F2 … · เหล็กล่าง · บน · รัดรอบ · ตะแกรงเสริม · PLAN/SECTION/3D) → เลือกฐาน (คลิก/ลากกรอบ) → สร้าง · ระยะหุ้มจาก Host · Ctrl+Z ย้อนได้ทั้งชุด"));
            // This is the second and last footing entry.
            footingMenu.AddPushButton(Button("ObtalixFootingTriangular", "Triangular Footing (ฐานรากสามเหลี่ยม)",
                typeof(Commands.FootingTriangularCommandProxy), "FootingTriangular",
                "ฐานรากสามเหลี่ยม เข็ม 3 ต้น: แถบเหล็กล่างระหว่างเข็ม 3 แนว + ตะแกรงช่วงกลาง · เหล็กบน · รัดรอบตามขอบ · ตะแกรงเสริม · Ctrl+Z ย้อนได้ทั้งชุด"));
        }
        // Column rebar is a plain button between the Footing and Beam menus.
        reinforcement.AddItem(Button("ObtalixColumnRebar", "เสา\n(Column)",
            typeof(Commands.ColumnRebarCommandProxy), "ColumnRebar",
            "เหล็กเสริมเสา: กดคำสั่ง → หน้าต่าง (ตั้งค่าซ้าย · รูปด้าน/หน้าตัดขวา · 3D ในวิวเสาโปร่งแสง) → เลือกเสา (หลายชั้นซ้อนกัน + ฐานรากใต้เสา) → สร้าง · เหล็กยืน · การต่อทาบ (แบ่งชั้น/กลางช่วง · ตรง/เยื้องเข้า 1:6/Coupler) · เหล็กปลอกแต่ละช่วง (เดี่ยว/สองวง/เพชร) · เหล็กเดือย · สรุปผล · มาตรฐานออฟฟิศ · Ctrl+Z ย้อนได้ทั้งชุด"));
        // The menu icon "BeamRebar" is not the key of any of its children.
        var beamMenu = reinforcement.AddItem(new PulldownButtonData(
            "ObtalixBeamMenu", "คาน\n(Beam)")
        {
            ToolTip = "เหล็กเสริมคาน ตามแบบมาตรฐานออฟฟิศ (ช่วงคานวัดกริดถึงกริด): คานช่วงเดียว · คานต่อเนื่อง · คานยื่น",
            LargeImage = RibbonImage(app, "BeamRebar", 32),
            Image = RibbonImage(app, "BeamRebar", 16)
        }) as PulldownButton;
        // If the cast gives null, the three beam entries are skipped.
        if (beamMenu is not null)
        {
            // The button name is "ObtalixBeamSingle", while the proxy is
            // BeamSingleRebarCommandProxy.
            beamMenu.AddPushButton(Button("ObtalixBeamSingle", "คานช่วงเดียว",
                typeof(Commands.BeamSingleRebarCommandProxy), "BeamSingle",
                "คานช่วงเดียว: กดคำสั่ง → หน้าต่าง → เลือกคาน (แต่ละตัวแยกกัน) → สร้าง · เหล็กบน-ล่าง งอ 90° เข้าเสาทั้งสองข้าง · ล่างเสริมหยุด L/8 จากกริด · บนเสริม (ปิดไว้ตั้งต้น) L/4 · ปลอกถี่ 2h · Ctrl+Z ย้อนได้ทั้งชุด"));
            // This is the continuous-beam entry, second in the menu.
            beamMenu.AddPushButton(Button("ObtalixBeamContinuous", "คานต่อเนื่อง",
                typeof(Commands.BeamContinuousRebarCommandProxy), "BeamContinuous",
                "คานต่อเนื่อง: กดคำสั่ง → หน้าต่าง (พรีวิวคานตัวอย่าง 2 ช่วง) → เลือกคานที่ต่อกันในแนวเดียว → สร้าง · บนเสริมหัวเสาใน L1/4 หรือ L2/4 (ค่ามาก) · หัวเสาริม L/4 · ล่างเสริมหยุด L/6 จากเสาใน L/8 จากเสาริม · ทาบบนกลางช่วง ล่างที่หัวเสา · Ctrl+Z ย้อนได้ทั้งชุด"));
            // This is the cantilever entry, last in the Beam menu.
            beamMenu.AddPushButton(Button("ObtalixBeamCantilever", "คานยื่น",
                typeof(Commands.BeamCantileverRebarCommandProxy), "BeamCantilever",
                "คานยื่น: กดคำสั่ง → หน้าต่าง → เลือกคานยื่นพร้อมคานช่วงใน → สร้าง · เหล็กบนวิ่งถึงปลายอิสระแล้วงอลง · บนเสริมยื่นเข้าช่วงใน 1.5 เท่าระยะยื่น · Ctrl+Z ย้อนได้ทั้งชุด"));
        }
        // The menu icon "SlabRebar" is separate from its four children's keys.
        var slabMenu = reinforcement.AddItem(new PulldownButtonData(
            "ObtalixSlabMenu", "พื้น\n(Slab)")
        {
            ToolTip = "เหล็กเสริมพื้น (Area Reinforcement ของ Revit): Slab on Beam · Slab on Ground · Topping Slab · Cantilever Slab",
            LargeImage = RibbonImage(app, "SlabRebar", 32),
            Image = RibbonImage(app, "SlabRebar", 16)
        }) as PulldownButton;
        // If the cast gives null, the four slab entries are skipped.
        if (slabMenu is not null)
        {
            // The slab children appear as On Beam, On Ground, Topping, Cantilever.
            slabMenu.AddPushButton(Button("ObtalixSlabOnBeam", "Slab on Beam (พื้นบนคาน)",
                typeof(Commands.SlabOnBeamRebarCommandProxy), "SlabOnBeam",
                "Slab on Beam: กดคำสั่ง → หน้าต่าง (ชนิด S1 S2 … · ตั้งค่ากลาง · ช่อง/รูปตัด/3D ขวา) → เลือกพื้น (ระบบหาคานใต้พื้นแล้วแบ่งช่องเอง) → สร้าง · ชนิดที่เลือกใช้กับทุกช่อง · เหล็กล่าง 2 ทาง · เหล็กบนเหนือคาน L/4 · Hook Start/End · Ctrl+Z ย้อนได้ทั้งชุด"));
            // This entry is bound to SlabOnGroundRebarCommandProxy.
            slabMenu.AddPushButton(Button("ObtalixSlabOnGround", "Slab on Ground (พื้นบนดิน)",
                typeof(Commands.SlabOnGroundRebarCommandProxy), "SlabOnGround",
                "Slab on Ground: ตะแกรงล่าง (และตะแกรงบนเมื่อเปิด) ทั้งแผ่น · Area Reinforcement · Ctrl+Z ย้อนได้ทั้งชุด"));
            // Its button name "ObtalixToppingSlab" differs from the Structure panel's
            // "ObtalixTopping", so the two buttons keep separate names.
            slabMenu.AddPushButton(Button("ObtalixToppingSlab", "Topping Slab (พื้นทับหน้า)",
                typeof(Commands.ToppingSlabRebarCommandProxy), "ToppingSlab",
                "Topping Slab: ตะแกรงชั้นเดียวในคอนกรีตทับหน้าบนแผ่นพื้นสำเร็จ · Area Reinforcement · Ctrl+Z ย้อนได้ทั้งชุด"));
            // This is the last entry of the Slab menu.
            slabMenu.AddPushButton(Button("ObtalixCantileverSlab", "Cantilever Slab (พื้นยื่น)",
                typeof(Commands.CantileverSlabRebarCommandProxy), "CantileverSlab",
                "Cantilever Slab: เหล็กบนเป็นเหล็กหลักข้ามจุดรองรับ · เหล็กล่าง · Area Reinforcement · Ctrl+Z ย้อนได้ทั้งชุด"));
        }
        // Wall rebar is a plain button between the Slab and Stair menus.
        reinforcement.AddItem(Button("ObtalixWallRebar", "ผนัง\n(Wall)",
            typeof(Commands.WallRebarCommandProxy), "WallRebar",
            "เหล็กเสริมผนัง: กดคำสั่ง → หน้าต่าง (ชนิด W1 W2 … · ตั้งค่ากลาง · รูปด้าน/รูปตัด/3D ขวา) → เลือกผนัง (หลายผนังได้ · อ่านช่องประตู/หน้าต่างเอง) → สร้าง · ตะแกรง 1 หรือ 2 ชั้น (Area Reinforcement) · เหล็กขอบช่องเปิด · กันร้าว 45° ทุกมุม · U ขอบช่องเปิดและขอบผนัง · Ctrl+Z ย้อนได้ทั้งชุด"));
        // The Stair menu follows Wall on the Reinforcement panel.
        var stairMenu = reinforcement.AddItem(new PulldownButtonData(
            "ObtalixStairMenu", "บันได\n(Stair)")
        {
            ToolTip = "เหล็กเสริมบันได (Rebar ใน Stairs ของ Revit): บันไดช่วงเดียว · บันไดมีชานพัก · บันไดพับผ้า (Stepped)",
            LargeImage = RibbonImage(app, "StairRebar", 32),
            Image = RibbonImage(app, "StairRebar", 16)
        }) as PulldownButton;
        // If the cast gives null, the three stair entries are skipped.
        if (stairMenu is not null)
        {
            // Each stair button name and icon key follows the pattern StairX, and the proxy
            // follows StairXRebarCommandProxy.
            stairMenu.AddPushButton(Button("ObtalixStairStraight", "Straight Stair (บันไดช่วงเดียว)",
                typeof(Commands.StairStraightRebarCommandProxy), "StairStraight",
                "บันไดช่วงเดียว: กดคำสั่ง → หน้าต่าง (ชนิด ST1 ST2 … · ท้องบันได · ชานพัก · ขั้น · ที่รองรับ · รูปตัดตามยาวขวา) → เลือกบันได (ระบบอ่านช่วง ชานพัก ที่รองรับเอง) → สร้าง · เหล็กหลักล่าง + กระจาย · เหล็กบนปลายช่วง S/4 · เหล็กมุมขั้น · Ld เข้าคาน/พื้น · Ctrl+Z ย้อนได้ทั้งชุด"));
            // This is the landing variant, second in the menu.
            stairMenu.AddPushButton(Button("ObtalixStairLanding", "Stair with Landing (บันไดมีชานพัก)",
                typeof(Commands.StairLandingRebarCommandProxy), "StairLanding",
                "บันไดมีชานพัก: เหล็กหลักไขว้มุมพับเข้าชานพัก · เหล็กชานพักล่าง-บนสองทาง · เหล็กบนปลายช่วง · Ctrl+Z ย้อนได้ทั้งชุด"));
            // This is the stepped variant, last in the menu.
            stairMenu.AddPushButton(Button("ObtalixStairStepped", "Stepped Stair (บันไดพับผ้า)",
                typeof(Commands.StairSteppedRebarCommandProxy), "StairStepped",
                "บันไดพับผ้า (ท้อง Stepped): เหล็กยึดขั้นแบบฟันเลื่อย หรือเหล็กปลอกรอบแผ่น · เหล็กเสริมหลักทุกมุม · Ctrl+Z ย้อนได้ทั้งชุด"));
        }
        // Edit and Delete sit side by side after the Stair menu.
        reinforcement.AddItem(Button("ObtalixEditReinforcement", "Edit\nReinforcement",
            typeof(Commands.EditReinforcementCommandProxy), "EditReinforcement",
            "แก้ไขเหล็กเสริม: เลือก/คลิก พื้น · คาน · เสา · ฐานราก (หรือเหล็กในนั้น) → เปิดหน้าต่างของงานนั้นพร้อมค่าที่ใช้สร้างครั้งก่อน → แก้ → สร้าง = แทนเหล็กเดิม"));
        // This is bound to DeleteReinforcementCommandProxy with the "DeleteReinforcement" icon.
        reinforcement.AddItem(Button("ObtalixDeleteReinforcement", "Delete\nReinforcement",
            typeof(Commands.DeleteReinforcementCommandProxy), "DeleteReinforcement",
            "ลบเหล็กเสริม: เลือก/คลิก/ลากกรอบ พื้น · คาน · เสา · ฐานราก (ปนกันได้) → สรุปจำนวน → ลบเฉพาะเหล็กที่ add-in สร้าง + ค่าที่เก็บไว้ · เหล็กที่วางเองไม่ถูกแตะ · Ctrl+Z ย้อนได้ทั้งชุด"));
        // The menu reuses its first child's "DrawingDetail" icon.
        var detailMenu = reinforcement.AddItem(new PulldownButtonData(
            "ObtalixDetailMenu", "แบบขยาย\n(Detail)")
        {
            ToolTip = "แบบขยายเหล็กเสริม 2D จากเหล็กที่สร้างไว้ — Drawing Detail · Bending Detail · Layout Settings · Detail List",
            LargeImage = RibbonImage(app, "DrawingDetail", 32),
            Image = RibbonImage(app, "DrawingDetail", 16)
        }) as PulldownButton;
        // If the cast gives null, the four detail entries are skipped.
        if (detailMenu is not null)
        {
            // This is the first detail entry, bound to DrawingDetailCommandProxy.
            detailMenu.AddPushButton(Button("ObtalixDrawingDetail", "Drawing Detail",
                typeof(Commands.DrawingDetailCommandProxy), "DrawingDetail",
                "แบบขยายแบบแถบลอย ทุกงานในปุ่มเดียว: คลิก/ลากกรอบเลือกฐานราก · คาน ที่มีเหล็กจากคำสั่งเหล็กเสริม (ปนกันได้) · แผงขวาแยกกลุ่มตามงาน — คลิกหัวกลุ่ม = เลือก Layout (ภาพแผ่นย่อ) · คำนำหน้าเลขแผ่น · ฐานรากได้แผ่นต่อ Type · คานได้แผ่นต่อแนว · สถานะ ใหม่/อัปเดต/ทันสมัย · แผ่นเดิมวาดใหม่ในที่เดิม · Ctrl+Z ย้อนได้ทั้งชุด"));
            // This is the second detail entry, bound to BendingDetailCommandProxy.
            detailMenu.AddPushButton(Button("ObtalixBendingDetail", "Bending Detail",
                typeof(Commands.BendingDetailCommandProxy), "BendingDetail",
                "Bending Detail แบบแถบลอย (ฐานราก + คาน): คลิก/ลากกรอบเลือกฐานรากหรือคานที่มีเหล็กจากคำสั่งเหล็กเสริม · Drafting View 1 วิวต่อ Type (เช่น F3_BENDING DETAIL) — ซ้าย 3D ประกอบ สีตามรหัส · ขวา ตารางตัดเหล็ก CODE · รูป 2D ระยะจริงทุกขา · 3D · ขนาด · จำนวน · ยาว · น้ำหนัก · รวม · ไม่สร้าง Sheet · สร้างซ้ำ = วาดใหม่ในวิวเดิม · Ctrl+Z ย้อนได้ทั้งชุด"));
            // The escaped "\\" in the tooltip becomes a single backslash when shown.
            detailMenu.AddPushButton(Button("ObtalixDetailLayout", "ตั้งค่า Layout",
                typeof(Commands.DetailLayoutCommandProxy), "DetailLayout",
                "ตั้งค่า Layout แบบขยาย: แท็บ ฐานราก · เสา · คาน · พื้น · บันได · เลือก Title Block จากไฟล์หรือกระดาษเปล่า LORRIVAN (แนวนอน/แนวตั้ง) · กริด 10 | 50 | 100 | กำหนดเอง · เทมเพลต · ลากกล่องเนื้อหาลงแผ่น ลากย้าย/ยืด 2 มุม ติดกริด เลยขอบกระดาษได้ หรือพิมพ์ X Y กว้าง สูง ขั้นสเกล · ชุดที่บันทึกเป็นแถว เปิด/ลบได้ · บันทึกในคลังออฟฟิศ <คลัง>\\Layout · ใช้เป็นค่าตั้งต้น = แบบขยายของงานนั้นใช้ Layout นี้"));
            // This is the last detail entry.
            detailMenu.AddPushButton(Button("ObtalixDetailList", "รายการแบบขยาย",
                typeof(Commands.DetailListCommandProxy), "DetailList",
                "หน้าต่างแบบขยายที่สร้างแล้วทุกแผ่น แยกตามงาน (ฐานราก · คาน): สถานะเทียบกับเหล็กในต้นแบบตอนนี้ (ทันสมัย · เหล็กเปลี่ยน · ต้นแบบหาย) · ภาพแผ่นจริง · คลิกแถว = ไฮไลต์ต้นแบบในวิว · เลือก Layout ทีละแผ่น · ติ๊กแล้วกด อัปเดต = วาดใหม่จากต้นแบบเดิม ไม่ต้องคลิกในวิว · Ctrl+Z ย้อนได้ทั้งชุด"));
        }
        // This is the final item of the Reinforcement panel.
        reinforcement.AddItem(Button("ObtalixRebarBom", "Rebar\nBOM",
            typeof(Commands.RebarBomCommandProxy), "RebarBom",
            "Rebar BOM รายการเหล็กเสริม: อ่าน Rebar ทุกเส้นในโมเดล (ทั้งโมเดล · เลือกบางส่วน · ตาม Category) → BBS พร้อมรูปดัด ขนาด A B C Hook จำนวน ยาว น้ำหนัก Host ชั้น · Bar Cut จัดแผนตัดจากเหล็ก 10/12 ม. และเศษคงคลัง (ตัดหัว · รอยตัด · เศษเก็บ/ทิ้ง) · สรุปตามขนาด/ชั้น/Host · ส่งออก Excel 7 แท็บ · สร้าง Drafting View ตาราง BBS และแผนตัด · ไม่แก้เหล็กในโมเดล"));

        // โครงสร้างพื้นฐาน(Infrastructure)
        var infrastructure = application.CreateRibbonPanel(TabName, "โครงสร้างพื้นฐาน(Infrastructure)");
        // The Infrastructure panel holds only these two plain buttons.
        infrastructure.AddItem(Button("ObtalixPond", "บ่อน้ำ\n(Pond)",
            typeof(Commands.PondCommandProxy), "Pond",
            "บ่อน้ำแบบแถบลอย: นำเข้า OBJ (ผิวดินจากโดรน · เมตร · Z = ระดับ) → สร้าง = Toposolid ผิวดินเดิม · วาดแนวก้นบ่อหรือปากบ่อด้วยคำสั่ง Toposolid ของ Revit · ตารางชั้น ก้นบ่อ → ตะพัก → ปากบ่อ (ระดับ · ราบ · ลาด) เพิ่มชั้นได้ · ปากบ่อมีถนนรอบบ่อและลาดคันดินด้านนอกจนชนดินเดิม · รูปตัดสด · ปริมาตรดินขุด/ถม · สร้าง = ก้อนที่วาดกลายเป็นผิวดินใหม่ ขุดผิวดินเดิม และส่งปริมาณเข้า BOQ · Ctrl+Z ย้อนได้ทั้งชุด"));
        // Contour is the second and last item of the Infrastructure panel.
        infrastructure.AddItem(Button("ObtalixContour", "เส้นชั้น\n(Contour)",
            typeof(Commands.ContourCommandProxy), "Contour",
            "เส้นชั้นความสูงของ Revit แบบแถบลอย (เปิดจากแปลน เช่น ผัง Site): เลือก Toposolid (หลายก้อนได้) → สร้าง = ตั้งเส้นชั้นใน Toposolid Type (ทุกก้อนใน Type เปลี่ยนตาม) ช่วงระดับตามผิวดินจริง · ผิวดินเดิม = เส้นประน้ำตาล · ผิวดินใหม่ (บ่อ · ราง) = เส้นทึบฟ้า · เส้นรอง/เส้นหลัก (0.25/1.00 ม.) · มาตราส่วน 1:100–1:2500 · นอกสำรวจ ▾ = Filled Region บังเส้น · ป้ายระดับ = Label Contours ของ Revit · Ctrl+Z ย้อนได้"));

        // มุมมอง(View)
        var view = application.CreateRibbonPanel(TabName, "มุมมอง(View)");
        // The View panel shows 3D View, Plan Legend and Cut Fill in that order.
        view.AddItem(Button("ObtalixView3D", "3D View",
            typeof(Commands.View3DCommandProxy), "View3D",
            "ภาพ 3 มิติจากกรอบ (เปิดจาก Floor Plan): ลากกรอบพื้นที่บนแปลน → กรอบค้างไว้ ลากมุมย่อ/ขยายได้ → สร้าง = วิว 3D ใหม่ (3D_ชั้น - 001) Section Box ตัดตามกรอบ สูงจากระดับของแปลนถึงระดับชั้นถัดไป (ชั้นบนสุด = ยอดชิ้นงานในกรอบ) · เผื่อล่าง/บน มม. (− ต่ำลง · + สูงขึ้น) · เลือก View Template ได้ · เปิดวิวให้ทันที · Ctrl+Z ย้อนได้"));
        // This is bound to PlanLegendCommandProxy.
        view.AddItem(Button("ObtalixPlanLegend", "Plan Legend",
            typeof(Commands.PlanLegendCommandProxy), "PlanLegend",
            "แปลนนำเสนอสี แบบแถบลอย (เปิดจากแปลน): เลือกเฉดสี 8 แบบหรือเฉดของตัวเอง (＋ สร้าง · ถังขยะลบ) = Override ในแปลนนี้ทันที ผนัง/เสา (เนื้อตัด) · พื้น/ห้อง · เฟอร์นิเจอร์/สุขภัณฑ์ · นอกอาคาร/ผิวดิน · ตัวอักษร สัญลักษณ์ Dimension Grid สีดำ · ต้นไม้ในโมเดลกลายเป็นต้นไม้ 2D (8 แบบ สองโทนเขียว ติ๊กได้หลายแบบ วางคละ) · ＋ วางต้นไม้ คลิกวางสุ่มจากแบบที่ติ๊ก ขนาดตามแถบ · เปลี่ยนเฉด = ต้นไม้เดิมเปลี่ยนสีตาม · ล้างสี คืนแปลนเดิม · Ctrl+Z ย้อนได้"));
        // This is the last item of the View panel.
        view.AddItem(Button("ObtalixCutFill", "Cut Fill",
            typeof(Commands.CutFillCommandProxy), "CutFill",
            "สีหน้าตัด แบบแถบลอย (เปิดจากวิว 3D): เลือกเฉด 6 แบบหรือเฉดของตัวเอง (＋ สร้าง · ถังขยะลบ) = หน้าตัดจาก Section Box ของทุกหมวดที่ตัดได้ในวิวนี้ถมสีทึบ + เส้นตัดสีของเฉดทันที · ยังไม่มี Section Box = ใส่สีให้และบอกในแถบ (มีปุ่มเปิดกล่อง) · ล้างสี คืนวิวเดิม · Ctrl+Z ย้อนได้"));

        // ข้อมูล(Data)
        var data = application.CreateRibbonPanel(TabName, "ข้อมูล(Data)");
        // The icon key "FamilyList" is reused by the BOQ tables pulldown.
        data.AddItem(Button("ObtalixFamilyList", "Family List",
            typeof(Commands.FamilyListCommandProxy), "FamilyList",
            "ตารางทุก type ที่วางในโมเดล จัดกลุ่มตามหมวด เลือกคอลัมน์ได้ แก้ชื่อ type และข้อความแล้วบันทึกทีเดียว"));
        // The label reads Graphic Override, but the name, proxy and icon all use
        // "TypeMarkColorizer".
        data.AddItem(Button("ObtalixTypeMarkColorizer", "Graphic\nOverride",
            typeof(Commands.TypeMarkColorizerCommandProxy), "TypeMarkColorizer",
            "ลงสีชิ้นงานในวิวแยกตามข้อมูล — Family · Type Name · Type Mark หรือพารามิเตอร์ใดก็ได้ · ทุก Category ในวิว · ตั้งสีทีละค่า หรือเลือกชุดสี (เข้ม · พาสเทล · มินิมอล) ดูตัวอย่างก่อนใช้ และคืนสีเดิมได้"));
        // This is bound to InformationCommandProxy.
        data.AddItem(Button("ObtalixInformation", "ป้าย\nข้อมูล",
            typeof(Commands.InformationCommandProxy), "Information",
            "คลิกชิ้นงานแล้วดูข้อมูลเป็นป้าย (Mark ขนาด วัสดุ Type Mark Level) — กดดินสอเพื่อแก้ ค่า Type ถามก่อนว่าจะสร้าง Type ใหม่หรือแทนที่ Type เดิม · กดปุ่มนี้อีกครั้งเพื่อปิด"));
        // This is the last item of the Data panel.
        data.AddItem(Button("ObtalixCleanup", "ล้างข้อมูล",
            typeof(Commands.CleanupCommandProxy), "Cleanup",
            "ลบวิว ตาราง และ Legend ที่ไม่อยู่บน Sheet กับ Template/Filter และข้อมูลที่ไม่ใช้หลังลบ — เก็บทุก Sheet ชิ้นงานโมเดล และของที่ชีตต้องใช้ · เอาถูกออกเพื่อเก็บ · Ctrl+Z ย้อนได้ทั้งชุด"));

        // ประมาณราคา(BOQ)
        var boq = application.CreateRibbonPanel(TabName, "ประมาณราคา(BOQ)");
        // The BOQ panel order is Scan Model, Quantity, BOQ, then the tables menu.
        boq.AddItem(Button("ObtalixScanModel", "สแกน\nโมเดล",
            typeof(Commands.ScanModelCommandProxy), "ScanModel",
            "อ่านชิ้นงานทุกหมวด (สถาปัตย์ · โครงสร้าง · ไฟฟ้า · สุขาภิบาล · เครื่องกล) ทีละชิ้น — กรองหมวด/Level/Phase/ค้นหา · ⚙ Mapping Primary · ⌖ เลือกใน Revit · เก็บผลไว้ข้างไฟล์ .rvt แล้วบอกว่าเพิ่ม/ลบ/เปลี่ยนจากครั้งก่อน · ส่งออก Excel · อ่านอย่างเดียว ไม่แก้โมเดล"));
        // This is bound to QuantityCommandProxy.
        boq.AddItem(Button("ObtalixQuantity", "ปริมาณ",
            typeof(Commands.QuantityCommandProxy), "Quantity",
            "ตารางปริมาณต่อ Type จากผลสแกนล่าสุด — ผนัง Gross · ช่องเปิด (รูจริงแยกตามประตู/หน้าต่าง) · Net · ปริมาตร · พื้น · เสา · คาน (Cut Length) · ฐานราก · บอกที่มาทุกค่า · แก้/เพิ่มสูตรปริมาณได้ (ƒx) · ส่งออก Excel/CSV · อ่านอย่างเดียว"));
        // This is bound to BoqCommandProxy.
        boq.AddItem(Button("ObtalixBoq", "BOQ",
            typeof(Commands.BoqCommandProxy), "Boq",
            "ใบประมาณราคาจากผลสแกน: Type → Assembly Code → สูตร → Product · แสดง WBS › Assembly Code › Product (จำนวน · วัสดุ · แรง · รวม) · สรุปมูลค่า ค่าดำเนินการ · กำไร · VAT · ส่งออก Excel · ไม่แก้โมเดล"));
        // Unlike the other pulldowns, this internal name has no "Menu" suffix. Its icon is
        // borrowed from the Family List button.
        var tablesMenu = boq.AddItem(new PulldownButtonData(
            "ObtalixTables", "ตาราง")
        {
            ToolTip = "ตารางข้อมูลกลางของการประมาณราคา: WBS (หมวดงาน) · UniFormat (ชิ้นส่วนอาคาร) · Assembly Code · Cost (วัสดุ · ค่าแรง) · สูตร · ตรวจความพร้อม",
            LargeImage = RibbonImage(app, "FamilyList", 32),
            Image = RibbonImage(app, "FamilyList", 16)
        }) as PulldownButton;
        // If the cast gives null, all six table entries and the separator are skipped.
        if (tablesMenu is not null)
        {
            // This is the first table entry, bound to WbsCommandProxy.
            tablesMenu.AddPushButton(Button("ObtalixWbs", "WBS — หมวดงาน",
                typeof(Commands.WbsCommandProxy), "Wbs",
                "คลังรหัสหมวดงาน 8 หลัก 4 ชั้น ใช้แยกหมวดตอนออก BOQ — ดู ค้นหา เพิ่ม แก้ เลิกใช้ · นำเข้า/ส่งออก Excel"));
            // This shares the "Library" icon with Assembly Code and Project Library.
            tablesMenu.AddPushButton(Button("ObtalixUniFormat", "UniFormat — ชิ้นส่วนอาคาร",
                typeof(Commands.UniFormatCommandProxy), "Library",
                "Assembly Code แบบ Thai UniFormat (เสา คาน พื้น …) และหัวข้อ WBS ที่บรรทัด BOQ ของแต่ละรหัสไปอยู่"));
            // This also uses the "Library" icon rather than a key of its own.
            tablesMenu.AddPushButton(Button("ObtalixAssemblyCodes", "Assembly Code — คลังรหัส",
                typeof(Commands.AssemblyCodeCommandProxy), "Library",
                "คลัง Assembly Code ของ OBTALIX (Thai UniFormat) แบบต้นไม้เหมือนคลัง WBS — ดู ค้นหา เพิ่ม แก้ เลิกใช้ · นำเข้า/ส่งออก Excel"));
            // Cost comes after Assembly Code in the menu.
            tablesMenu.AddPushButton(Button("ObtalixCost", "MasterFormat / Cost — วัสดุ",
                typeof(Commands.CostCommandProxy), "Cost",
                "คลังวัสดุและค่าแรงต่อหน่วย (รหัส 17 หลัก = MasterFormat + แบรนด์ + เลขวิ่ง) ใช้ร่วมทุกโครงการ · ประวัติราคา · นำเข้า/ส่งออก Excel"));
            // Recipe is the last entry before the separator.
            tablesMenu.AddPushButton(Button("ObtalixRecipe", "สูตร — UniFormat → Product",
                typeof(Commands.RecipeCommandProxy), "Recipe",
                "รหัสชิ้นส่วนหนึ่งใช้ Product อะไรบ้าง เท่าไร: 1 แถว = 1 Product · Primary ของหมวด × ตัวคูณ หรือสูตรเอง · หมายเหตุ · เผื่อ %"));
            // The separator only draws a line inside the menu. It sets Readiness apart from the
            // five table entries above it.
            tablesMenu.AddSeparator();
            // This is the last entry of the tables menu, below the separator.
            tablesMenu.AddPushButton(Button("ObtalixReadiness", "ตรวจความพร้อม",
                typeof(Commands.ReadinessCommandProxy), "Readiness",
                "Type ไหนมี Assembly Code แบบ Thai UniFormat · ไม่มี/ผิดชุด · ข้อมูลพอคิดปริมาณไหม · คะแนนพร้อม % — อ่านอย่างเดียว · สร้างไฟล์ Thai UniFormat ให้ Revit โหลด"));
        }

        // เอกสาร(Document)
        var document = application.CreateRibbonPanel(TabName, "เอกสาร(Document)");
        // The pulldown's internal name differs from its first child's name, "ObtalixCreateSheets".
        var sheetsMenu = document.AddItem(new PulldownButtonData(
            "ObtalixCreateSheetsMenu", "สร้างชีต")
        {
            ToolTip = "สร้างชีตพร้อมวางวิว · เรียงเลขแผ่นงาน (Auto Numbering)",
            LargeImage = RibbonImage(app, "Sheets", 32),
            Image = RibbonImage(app, "Sheets", 16)
        }) as PulldownButton;
        // If the cast gives null, the three sheet entries are skipped.
        if (sheetsMenu is not null)
        {
            // Its icon key "Sheets" is also the menu icon.
            sheetsMenu.AddPushButton(Button("ObtalixCreateSheets", "สร้างชีต",
                typeof(Commands.CreateSheetsCommandProxy), "Sheets",
                "เลือกวิว เลือกเทมเพลตการวาง แล้วสร้างชีตพร้อมวางวิวให้ในครั้งเดียว"));
            // The icon key matches the button name's suffix.
            sheetsMenu.AddPushButton(Button("ObtalixSheetOrganization", "Sheet Organization (จัดลำดับชีต)",
                typeof(Commands.SheetOrganizationCommandProxy), "SheetOrganization",
                "ภาพย่อชีตทุกแผ่นบนแผงเดียว · เลือก Print Set ของ Revit (ใหม่ · เปลี่ยนชื่อ · ลบ) · ลากเรียง Print Order · ติ๊กเข้า/ออก Set · เรียงตามเลขชีต · ดับเบิลคลิกเปิดชีต · บันทึก Set (เลือกเรียงเลขใหม่ตามลำดับได้) · บันทึกแล้วพิมพ์… เปิดหน้า Print ของ Revit"));
            // The icon key is "SheetNumbering", not "AutoNumbering" as in the proxy.
            sheetsMenu.AddPushButton(Button("ObtalixAutoNumbering", "Auto Numbering (เรียงเลขแผ่นงาน)",
                typeof(Commands.AutoNumberingCommandProxy), "SheetNumbering",
                "หน้าต่างลอยมินิมุมขวาล่าง: Prefix · Start Sheet No. · Suffix · ◉ Only Selected Sheet (เลือกใน Project Browser) | ◉ All Sheet · เรียงตามเลขแผ่นเดิม · หลักตามที่พิมพ์ (001 → 001, 002…) · เลขที่แผ่นอื่นมีแล้วข้ามไป · Run Number · Ctrl+Z ย้อนได้ทั้งชุด"));
        }
        // The menu icon "ExportPdf" is also the first child's key.
        var exportMenu = document.AddItem(new PulldownButtonData(
            "ObtalixExportPdfMenu", "Export\nPDF")
        {
            ToolTip = "ส่งออกชีตเป็น PDF · รวม PDF จากประวัติข้ามไฟล์เป็นชุดใหม่",
            LargeImage = RibbonImage(app, "ExportPdf", 32),
            Image = RibbonImage(app, "ExportPdf", 16)
        }) as PulldownButton;
        // If the cast gives null, both PDF entries are skipped.
        if (exportMenu is not null)
        {
            // The button name is "ObtalixExportSheets", while its icon is "ExportPdf".
            exportMenu.AddPushButton(Button("ObtalixExportSheets", "Export PDF",
                typeof(Commands.ExportSheetsCommandProxy), "ExportPdf",
                "เลือกชีตหลายแผ่น แล้วส่งออกเป็น PDF — รวมไฟล์เดียวหรือแยกไฟล์ละแผ่น · Microsoft Print to PDF (สระไทยถูกตำแหน่ง) หรือ Revit · ชื่อไฟล์ตั้งจากชื่อไฟล์ .rvt · เก็บเข้าประวัติ"));
            // This is the second and last PDF entry.
            exportMenu.AddPushButton(Button("ObtalixCombinePdf", "Combine PDF",
                typeof(Commands.CombinePdfCommandProxy), "CombinePdf",
                "PDF ที่ส่งออกจากเครื่องนี้ทุกโปรเจกต์ — เลือกไฟล์ข้าม .rvt มาเรียง จัดหน้า (ลาก · หมุน · ตัด) แล้วส่งออกเป็นชุดใหม่"));
        }
        // Export CAD is a plain button placed after the PDF menu.
        document.AddItem(Button("ObtalixExportCad", "Export CAD",
            typeof(Commands.ExportCadCommandProxy), "ExportCad",
            "หลาย Sheet → DWG เดียว: ใน Model เรียงเป็นหน้ากระดาษ (ขยายตามสเกลวิวหลัก) + Layout ละแผ่น · ใช้ AutoCAD 2026 ขึ้นไปในเครื่องรวมไฟล์ และเปิดค้างไว้ให้ดู"));
        // The escaped "\\" in the tooltip's folder pattern shows as single backslashes.
        document.AddItem(Button("ObtalixExportFamily", "Export\nFamily",
            typeof(Commands.ExportFamilyCommandProxy), "ExportFamily",
            "ส่งออกแฟมิลี่ (Loadable) เป็นไฟล์ .rfa — หน้าต่าง: หมวด Category ทางซ้าย (ติ๊กทั้งหมวด · จำนวนที่เลือก) · รายการแฟมิลี่ทางขวา (ติ๊ก · Type · วางใช้ · ค้นหา) · บันทึก… → เลือกโฟลเดอร์ → <โฟลเดอร์>\\<Category>\\<Family>.rfa ไฟล์ชื่อเดิมเขียนทับ · Progress หยุดได้ · เสร็จแล้วเปิดโฟลเดอร์ · โมเดลไม่ถูกแก้"));
        // This is bound to PermitDocsCommandProxy.
        document.AddItem(Button("ObtalixPermitDocs", "เอกสาร\nราชการ",
            typeof(Commands.PermitDocsCommandProxy), "PermitDocs",
            "เอกสารขออนุญาต (น.๒ หนังสือรับรองผู้ประกอบวิชาชีพ) จากข้อมูลโครงการ — คลิกช่องบนเอกสารเพื่อกรอก · ใช้แบบฟอร์มต้นฉบับ · ส่งออก PDF หรือพิมพ์"));
        // The icon key is "Revise", which differs from the proxy name.
        document.AddItem(Button("ObtalixIssueRevision", "ออกแบบแก้ไข",
            typeof(Commands.IssueRevisionCommandProxy), "Revise",
            "เลือก revision ผูกกับชีตที่แก้ แล้วส่งออกพร้อมเลข rev ในชื่อไฟล์"));

        // สัญลักษณ์(Annotate)
        var annotate = application.CreateRibbonPanel(TabName, "สัญลักษณ์(Annotate)");
        // The Annotate panel shows Tag Setting, Quick Annotate, then the door and window legend.
        annotate.AddItem(Button("ObtalixTagSetting", "Tag\nSetting",
            typeof(Commands.TagSettingCommandProxy), "TagSetting",
            "ตั้งค่า Tag เริ่มต้นของไฟล์นี้: ต่อหมวด (ห้อง ผนัง ประตู หน้าต่าง พื้น ระดับพื้น Dimension) เลือก Tag Family : Type · Leader · แนว · ระยะ — Quick Annotate ใช้ค่านี้ · เก็บในไฟล์โปรเจกต์"));
        // This is bound to QuickAnnotateCommandProxy.
        annotate.AddItem(Button("ObtalixQuickAnnotate", "Quick\nAnnotate",
            typeof(Commands.QuickAnnotateCommandProxy), "QuickAnnotate",
            "แถบลอย: คลิกห้อง | ลากครอบ | ทั้งวิว → ใส่ Tag ห้อง ผนัง ประตู หน้าต่าง พื้น · เส้นระยะภายใน (ผนังถึงผนัง + ช่องเปิด) · ภายนอก 3 ชั้น · ระดับพื้น อัตโนมัติ · ที่มีแล้วข้ามไป · Ctrl+Z ย้อนได้"));
        // This is the last item of the Annotate panel.
        annotate.AddItem(Button("ObtalixDoorWindowLegend", "ประตูหน้าต่าง",
            typeof(Commands.DoorWindowLegendCommandProxy), "DoorWindowLegend",
            "รายการประกอบประตูหน้าต่าง: Legend เฉพาะ type ที่ใช้ในแบบ พร้อมรูปด้าน แปลน มิติ ตารางข้อมูล และภาพ 3D"));

        // ไฟฟ้า(Electrical)
        var electrical = application.CreateRibbonPanel(TabName, "ไฟฟ้า(Electrical)");
        // The Electrical panel has this single button.
        electrical.AddItem(Button("ObtalixAutoWiring", "Auto Wiring\n2D",
            typeof(Commands.AutoWiringCommandProxy), "AutoWiring",
            "เชื่อมอุปกรณ์ต้นทาง (โคม ปลั๊ก ฯลฯ) เข้าปลายทาง (สวิตช์ ตู้ไฟ ฯลฯ) ด้วยเส้นตั้งฉากบนแปลน — ดูเส้นทาง 1/2/3 ในวิวก่อนสร้าง มีโค้งคร่อมจุดตัด"));

        // คลัง(Library)
        var library = application.CreateRibbonPanel(TabName, "คลัง(Library)");
        // The Library panel has this single button.
        library.AddItem(Button("ObtalixLibraryAsset", "Library\nAsset",
            typeof(Commands.LibraryAssetCommandProxy), "LibraryAsset",
            "คลังแฟมิลี่ลากวาง: แผงข้างวิว (กดอีกครั้ง = ซ่อน) · แถบซ้าย ค้นทั้งคลัง · ใช้ล่าสุด · ♥ ชอบ · หมวดจากเว็บ · การ์ดภาพ ชื่อ คำอธิบาย · การ์ดที่ยังไม่อยู่ในเครื่อง คลิก = ดาวน์โหลด · ลากการ์ดลงวิวแล้วคลิกวาง (Space หมุน · Esc จบ) หรือดับเบิลคลิก · แฟมิลี่หลาย Type = รายการ Type ในแผง โหลดทีละ Type · โหลดทับรุ่นเก่า · พรีเมียมต้องมีสิทธิ์ · Ctrl+Z ย้อนการโหลดได้"));

        // บัญชี(Account)
        var account = application.CreateRibbonPanel(TabName, "บัญชี(Account)");
        // The Account panel has this single button.
        account.AddItem(Button("ObtalixOnline", "OBTALIX\nออนไลน์",
            typeof(Commands.OnlineCommandProxy), "Online",
            "บัญชี portal.example · คลังแฟมิลี่ · ไฟล์ที่ซื้อ · คอร์ส"));

        // ตั้งค่า(Setting)
        var setting = application.CreateRibbonPanel(TabName, "ตั้งค่า(Setting)");
        // The Setting panel is created last, so it sits at the far right of the tab.
        setting.AddItem(Button("ObtalixSetup", "ตั้งค่า",
            typeof(Commands.SetupCommandProxy), "Setup",
            "มาตรฐานตัวอักษรและมิติของทุกรายงานที่ add-in สร้าง — แก้ที่เดียว เปลี่ยนทั้งไฟล์"));
        // This is the final button added, at the end of the tab.
        setting.AddItem(Button("ObtalixFeedback", "คำแนะนำ",
            typeof(Commands.FeedbackCommandProxy), "Feedback",
            "แจ้งปัญหาการใช้งาน หรือเสนอแนวทางให้ OBTALIX พัฒนาต่อ — แนบภาพหน้าจอได้ · ไม่ต้องเข้าสู่ระบบ"));
    }

    /// <summary>ไอคอนของปุ่ม โหลดมาจากกระบอกตามชื่อไฟล์ คนที่ไม่มีกระบอกได้ช่องว่าง</summary>
    private static System.Windows.Media.ImageSource? RibbonImage(IExternalApplication app, string key, int size)
    {
        // Any failure while fetching an icon, at lookup or during the call, is caught so that one
        // missing image cannot stop the ribbon build.
        try
        {
            // The method is looked up by name on the created add-in's runtime type. If no such
            // method exists, GetMethod gives null and ?. makes the whole expression null. The call
            // passes the key and the size, and the as-cast gives null for any result that is not
            // an ImageSource. The lookup is repeated on every call, twice per button.
            return app.GetType().GetMethod("RibbonImage")?.Invoke(app, new object[] { key, size })
                   as System.Windows.Media.ImageSource;
        }
        catch
        {
            // A wrong signature, an ambiguous overload, or an exception inside the add-in's method
            // all end here. Each gives a null image and the button is still created.
            return null;
        }
    }
}
