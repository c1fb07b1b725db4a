/*
 * Stand-in for the WinBond TPM's vendor library, TPMCtrl_WinBond.dll, and for the hardware behind
 * it: the TPM chip and the network adapter. It lets tpmdoctor run where neither is present.
 * Each area of the chip is a file in the folder named by TPM_STUB_DIR (the current folder when it
 * is unset): ss, pubkey, userdata and cert, and owner once the owner is set. The adapter's
 * hardware ID is read from the file nic, which only a user writes.
 */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define SS_LENGTH 128
#define PUBKEY_LENGTH 568
#define USERDATA_LENGTH 24
#define CERT_LENGTH 541
#define HWID_LENGTH 12

static const char *AREAS[] = { "ss", "pubkey", "userdata", "cert" };

static void AreaPath(char *path, size_t size, const char *name)
{
    const char *dir = getenv("TPM_STUB_DIR");
    snprintf(path, size, "%s/%s", dir ? dir : ".", name);
}

static void WriteArea(const char *name, const unsigned char *data, size_t size)
{
    char path[4096];
    FILE *file;

    AreaPath(path, sizeof path, name);
    file = fopen(path, "wb");
    if (file)
    {
        fwrite(data, 1, size, file);
        fclose(file);
    }
}

/* Copies at most size bytes; what the file lacks stays as it is in the caller's buffer. */
static void ReadArea(const char *name, unsigned char *data, size_t size)
{
    char path[4096];
    FILE *file;

    AreaPath(path, sizeof path, name);
    file = fopen(path, "rb");
    if (file)
    {
        fread(data, 1, size, file);
        fclose(file);
    }
}

static int AreaExists(const char *name)
{
    char path[4096];

    AreaPath(path, sizeof path, name);
    return access(path, F_OK) == 0;
}

static void RemoveArea(const char *name)
{
    char path[4096];

    AreaPath(path, sizeof path, name);
    remove(path);
}

void SaveSSToTPM(unsigned char *SS) { WriteArea("ss", SS, SS_LENGTH); }

void SavePublicKeyToTPM(unsigned char *PublicKey) { WriteArea("pubkey", PublicKey, PUBKEY_LENGTH); }

void SaveUserDataToTPM(unsigned char *UserData) { WriteArea("userdata", UserData, USERDATA_LENGTH); }

void SaveCertToTPM(unsigned char *Cert, int CertSize)
{
    WriteArea("cert", Cert, CertSize < 0 ? 0 : CertSize > CERT_LENGTH ? CERT_LENGTH : CertSize);
}

void ReadSSFromTPM(unsigned char *SS) { ReadArea("ss", SS, SS_LENGTH); }

void ReadPubKeyPartitionFromTPM(unsigned char *PublicKey) { ReadArea("pubkey", PublicKey, PUBKEY_LENGTH); }

void ReadDataFromTPM(unsigned char *UserData) { ReadArea("userdata", UserData, USERDATA_LENGTH); }

void ReadCertFromTPM(unsigned char *Cert) { ReadArea("cert", Cert, CERT_LENGTH); }

void InitTPM(void) { WriteArea("owner", (const unsigned char *)"", 0); }

void GetHWIDFromNIC(unsigned char *bHwid) { ReadArea("nic", bHwid, HWID_LENGTH); }

void ClearAll(void)
{
    size_t i;

    RemoveArea("owner");
    for (i = 0; i < sizeof AREAS / sizeof AREAS[0]; i++)
        RemoveArea(AREAS[i]);
}

unsigned char IsOwnerSet(void) { return AreaExists("owner") ? 1 : 0; }

int GetIndexCount(void)
{
    size_t i;
    int count = 0;

    for (i = 0; i < sizeof AREAS / sizeof AREAS[0]; i++)
        count += AreaExists(AREAS[i]);
    return count;
}
