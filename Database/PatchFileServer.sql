-- Patch database shared by the server and its clients: the patch packages (FPatchType 0) and the
-- updater's own updates (FPatchType 1), each stored for one ServicePack (FPatchVersion).
CREATE TABLE PatchFile (
    FPatchName nvarchar(255) NOT NULL,
    FPatchVersion nvarchar(255) NOT NULL,
    FPatchType int NOT NULL,
    FPatchFile image NULL,
    FCreateTime datetime NOT NULL
);
