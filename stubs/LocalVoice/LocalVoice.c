/* Stand-in for the LocalVoice native library (the offline voice engine the program calls through DllImport):
   the same C entry points, speaking through the espeak-ng library at 22050 Hz. Embedded models by resource id:
   1001 US, 1002 GB (espeak-ng's en-gb-x-rp: it has no voice named en-gb), 1007 accents; a speaker id picks a
   voice variant (an accent for the accents model), the length scale the speaking rate, the noise scale the pitch range. */
#include <espeak-ng/speak_lib.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int resId; } Model;

static int initialized;
static const char *phonemeLanguage = "en-us";
static short *pcm;
static int pcmCount, pcmCapacity;
static const char *variants[] = { "m1", "m2", "m3", "m4", "m5", "m6", "m7", "f1", "f2", "f3", "f4", "f5" };
static const char *accents[] = { "en-gb-scotland", "en-gb-x-gbcwmd", "en-gb-x-gbclan", "en-029", "en-us-nyc" };

static int Collect(short *wav, int count, espeak_EVENT *events)
{
    if (wav && count > 0)
    {
        if (pcmCount + count > pcmCapacity)
        {
            pcmCapacity = (pcmCount + count) * 2;
            pcm = realloc(pcm, pcmCapacity * sizeof(short));
        }
        memcpy(pcm + pcmCount, wav, count * sizeof(short));
        pcmCount += count;
    }
    return 0;
}

static int Init(void)
{
    if (!initialized)
    {
        if (espeak_Initialize(AUDIO_OUTPUT_SYNCHRONOUS, 0, NULL, espeakINITIALIZE_DONT_EXIT) != 22050)
            return -1;
        espeak_SetSynthCallback(Collect);
        initialized = 1;
    }
    return 0;
}

static void PutInt(FILE *f, int value, int bytes)
{
    for (int i = 0; i < bytes; i++)
        fputc((value >> (8 * i)) & 0xFF, f);
}

int LocalVoice_InitPhonemizerFromResource(int dictResId, int configResId)
{
    if (Init() != 0)
        return -1;
    if (dictResId == 1003 && configResId == 1004)
        phonemeLanguage = "en-us";
    else if (dictResId == 1006 && configResId == 1005)
        phonemeLanguage = "en-gb-x-rp";
    else
        return -2;
    return 0;
}

int LocalVoice_InitPhonemizerFromFile(const char *dictPath, const char *configPath)
{
    FILE *dict = fopen(dictPath, "rb"), *config = fopen(configPath, "rb");
    int found = dict && config;
    if (dict) fclose(dict);
    if (config) fclose(config);
    return !found ? -3 : Init();
}

void *LocalVoice_LoadEmbeddedModel(int resId, int sampleRate)
{
    if (Init() != 0 || sampleRate != 22050 || (resId != 1001 && resId != 1002 && resId != 1007))
        return NULL;
    Model *model = malloc(sizeof(Model));
    model->resId = resId;
    return model;
}

void LocalVoice_UnloadModel(void *handle)
{
    free(handle);
}

int LocalVoice_TextToFile(void *handle, const char *text, int sid, float noise, float length, float noiseW, const char *wavPath)
{
    Model *model = handle;
    char voice[64], path[4096];
    if (!initialized || !model || !text || !wavPath || length <= 0 || strlen(wavPath) >= sizeof(path))
        return -3;
    if (model->resId == 1007)
        snprintf(voice, sizeof(voice), "%s", accents[abs(sid) % 5]);
    else
        snprintf(voice, sizeof(voice), "%s+%s", model->resId == 1002 ? "en-gb-x-rp" : "en-us", variants[abs(sid) % 12]);
    if (espeak_SetVoiceByName(voice) != EE_OK)
        return -4;
    espeak_SetParameter(espeakRATE, (int)(espeakRATE_NORMAL / length), 0);
    espeak_SetParameter(espeakRANGE, (int)(noise * 150), 0);
    pcmCount = 0;
    if (espeak_Synth(text, strlen(text) + 1, 0, POS_CHARACTER, 0, espeakCHARS_UTF8, NULL, NULL) != EE_OK)
        return -5;

    /* The program passes Windows paths; this stand-in runs where '/' separates. */
    strcpy(path, wavPath);
    for (char *c = path; *c; c++)
        if (*c == '\\') *c = '/';
    FILE *f = fopen(path, "wb");
    if (!f)
        return -6;
    fwrite("RIFF", 1, 4, f); PutInt(f, 36 + pcmCount * 2, 4); fwrite("WAVEfmt ", 1, 8, f);
    PutInt(f, 16, 4); PutInt(f, 1, 2); PutInt(f, 1, 2); PutInt(f, 22050, 4); PutInt(f, 22050 * 2, 4); PutInt(f, 2, 2); PutInt(f, 16, 2);
    fwrite("data", 1, 4, f); PutInt(f, pcmCount * 2, 4);
    fwrite(pcm, sizeof(short), pcmCount, f);
    fclose(f);
    return 0;
}

int LocalVoice_TextToIPA(const char *text, unsigned char *outIpa, int maxLen)
{
    const void *rest = text;
    int written = 0;
    if (!initialized || maxLen <= 0 || espeak_SetVoiceByName(phonemeLanguage) != EE_OK)
        return -1;
    while (rest)
    {
        const char *ipa = espeak_TextToPhonemes(&rest, espeakCHARS_UTF8, 0x02);
        int n = ipa ? (int)strlen(ipa) : 0;
        if (written && n && written < maxLen - 1)
            outIpa[written++] = ' ';
        n = n < maxLen - 1 - written ? n : maxLen - 1 - written;
        if (n > 0)
            memcpy(outIpa + written, ipa, n);
        written += n;
    }
    outIpa[written] = 0;
    return written;
}

void LocalVoice_Shutdown(void)
{
    if (initialized)
        espeak_Terminate();
    initialized = 0;
    free(pcm);
    pcm = NULL;
    pcmCount = pcmCapacity = 0;
}
