using System;

// Моделийн сангийн загварууд. DriveId нь Google Drive-ийн файлын id.
internal class EltenixModel {
    public string Id = "", Name = "", Desc = "", FileName = "", SizeText = "", DriveId = "";
}

internal static class EltenixConfig {
    // Google Drive-ийн id тохируулаагүй бол "PUT_"-ээр эхэлнэ (ModelStoreForm татахгүй).
    public static readonly EltenixModel[] Models = {
        new EltenixModel { Id = "n01", Name = "EltenixAi N0.1", Desc = "Анхны хувилбар, бага RAM-тай компьютерт", FileName = "EltenixAi_N0.1.gguf", DriveId = "PUT_N01_DRIVE_ID" },
        new EltenixModel { Id = "n02", Name = "EltenixAi N0.2", Desc = "Шинэ хувилбар: код, тооцоо, харилцаа сайжирсан", FileName = "EltenixAi_N0.2.gguf", DriveId = "PUT_N02_DRIVE_ID" },
    };
}
