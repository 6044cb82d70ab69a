/*
 * Stand-in for libvosk (the Vosk offline speech recognizer), for the tests and a machine without
 * Vosk. It exports the functions VoskNative calls. A "model" is a folder holding transcript.txt:
 * the words the stand-in "hears", in order. No recognition: each 0.3 s of sound (a block with a
 * sample above 2000) brings the next word of the transcript into the utterance; 0.5 s of silence
 * after words ends the utterance (final result). The grammar is ignored.
 * Build: gcc -shared -fPIC -Wl,-soname,libvosk.so -o stubs/vosk/libvosk.so stubs/vosk/vosk.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char **words; int count; } model;
typedef struct {
    model *m; float rate; int next; long voiced, quiet;
    char utt[4096]; char out[4200];
} rec;

void vosk_set_log_level(int level) { (void)level; }

model *vosk_model_new(const char *path)
{
    char file[4096];
    snprintf(file, sizeof file, "%s/transcript.txt", path);
    FILE *f = fopen(file, "r");
    if (!f) return NULL;
    model *m = calloc(1, sizeof *m);
    char w[256];
    while (fscanf(f, "%255s", w) == 1) {
        m->words = realloc(m->words, (m->count + 1) * sizeof *m->words);
        m->words[m->count++] = strdup(w);
    }
    fclose(f);
    return m;
}

void vosk_model_free(model *m)
{
    if (!m) return;
    for (int i = 0; i < m->count; i++) free(m->words[i]);
    free(m->words); free(m);
}

rec *vosk_recognizer_new(model *m, float rate)
{
    rec *r = calloc(1, sizeof *r);
    r->m = m; r->rate = rate;
    return r;
}

rec *vosk_recognizer_new_grm(model *m, float rate, const char *grammar)
{
    (void)grammar;
    return vosk_recognizer_new(m, rate);
}

int vosk_recognizer_accept_waveform_s(rec *r, const short *data, int length)
{
    int loud = 0;
    for (int i = 0; i < length && !loud; i++) loud = data[i] > 2000 || data[i] < -2000;
    if (loud) {
        r->quiet = 0;
        r->voiced += length;
        if (r->voiced >= (long)(r->rate * 0.3f) && r->next < r->m->count) {
            r->voiced = 0;
            if (r->utt[0]) strncat(r->utt, " ", sizeof r->utt - strlen(r->utt) - 1);
            strncat(r->utt, r->m->words[r->next++], sizeof r->utt - strlen(r->utt) - 1);
        }
        return 0;
    }
    r->quiet += length;
    if (r->utt[0] && r->quiet >= (long)(r->rate * 0.5f)) {
        snprintf(r->out, sizeof r->out, "{\"text\" : \"%s\"}", r->utt);
        r->utt[0] = 0; r->voiced = 0;
        return 1;
    }
    return 0;
}

const char *vosk_recognizer_result(rec *r)
{
    return r->out;
}

const char *vosk_recognizer_partial_result(rec *r)
{
    snprintf(r->out, sizeof r->out, "{\"partial\" : \"%s\"}", r->utt);
    return r->out;
}

void vosk_recognizer_reset(rec *r) { r->utt[0] = 0; r->voiced = r->quiet = 0; }

void vosk_recognizer_free(rec *r) { free(r); }
