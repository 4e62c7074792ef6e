namespace Obtalix.Ui;

// รูปตัดพื้น — คอนกรีตทับหน้า บนแผ่นพื้นสำเร็จ วางบนคาน
public sealed record ToppingSection(
    string Level, double ThicknessMm, double PlankMm, bool Edge, string Top, string Bottom);
