/*
 * Stand-in for wintrust.dll (WinVerifyTrust and the WTHelper calls in src/Authenticode.cs) on
 * Linux, built into libobnowin.so and mapped by ObnoLin.exe.config. WinVerifyTrust checks the
 * file's Authenticode signature for real with Debian's osslsigncode against the system CA store
 * (which trusts the local test CA of stubs/local-ca.sh); revocation is not checked. With
 * StateAction 1 it keeps the signer's certificate (read with libcrypto from the signature) in a
 * state that the WTHelper calls walk, as the Windows provider data does; StateAction 2 frees it.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/wait.h>
#include <openssl/pkcs7.h>
#include <openssl/x509.h>

#define TRUST_E_NOSIGNATURE 0x800B0100u
#define TRUST_E_BAD_DIGEST 0x80096010u
#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004u

typedef struct { uint32_t size; uint16_t *path; void *handle; void *known_subject; } file_info;
typedef struct {
    uint32_t size; void *policy_data; void *sip_data; uint32_t ui_choice, revocation_checks;
    uint32_t union_choice; file_info *file; uint32_t state_action; void *state_data;
    uint16_t *url; uint32_t provider_flags, ui_context;
} trust_data;
typedef struct { uint32_t encoding; unsigned char *encoded; uint32_t encoded_size; void *info, *store; } cert_context;
typedef struct { uint32_t size; cert_context *context; } provider_cert;
typedef struct { provider_cert cert; cert_context context; } signer_state;

int to_unix_path(const uint16_t *in, char *out, size_t size); /* in winapi.c */

/* Runs osslsigncode with the arguments; returns its exit code, and in *no_signature whether it
   said that the file carries no signature. */
static int run_osslsigncode(char *const argv[], int *no_signature) {
    int out[2];
    if (pipe(out) != 0) return -1;
    pid_t pid = fork();
    if (pid < 0) return -1;
    if (pid == 0) {
        dup2(out[1], 1); dup2(out[1], 2); close(out[0]); close(out[1]);
        execvp("osslsigncode", argv);
        _exit(127);
    }
    close(out[1]);
    char text[8192]; size_t n = 0; ssize_t r;
    while ((r = read(out[0], text + n, sizeof text - 1 - n)) > 0 && n < sizeof text - 1) n += r;
    text[n] = 0;
    close(out[0]);
    int status;
    if (waitpid(pid, &status, 0) < 0) return -1;
    if (no_signature) *no_signature = strstr(text, "No signature found") != NULL;
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

/* The DER bytes of the certificate that signed the file, or NULL. */
static signer_state *read_signer(const char *path) {
    char sig[] = "/tmp/obnowintrust-XXXXXX";
    int fd = mkstemp(sig);
    if (fd < 0) return NULL;
    close(fd);
    char *argv[] = { "osslsigncode", "extract-signature", "-in", (char *)path, "-out", sig, NULL };
    unlink(sig);
    signer_state *state = NULL;
    if (run_osslsigncode(argv, NULL) == 0) {
        FILE *f = fopen(sig, "rb");
        PKCS7 *p7 = f ? d2i_PKCS7_fp(f, NULL) : NULL;
        STACK_OF(X509) *signers = p7 ? PKCS7_get0_signers(p7, NULL, 0) : NULL;
        if (signers && sk_X509_num(signers) > 0) {
            unsigned char *der = NULL;
            int size = i2d_X509(sk_X509_value(signers, 0), &der);
            if (size > 0 && (state = calloc(1, sizeof *state))) {
                state->context.encoding = 1; /* X509_ASN_ENCODING */
                state->context.encoded = der;
                state->context.encoded_size = (uint32_t)size;
                state->cert.size = sizeof state->cert;
                state->cert.context = &state->context;
            } else OPENSSL_free(der);
        }
        sk_X509_free(signers);
        PKCS7_free(p7);
        if (f) fclose(f);
    }
    unlink(sig);
    return state;
}

uint32_t WinVerifyTrust(void *window, void *action, trust_data *data) {
    (void)window; (void)action;
    if (data->state_action == 2) {
        signer_state *state = data->state_data;
        if (state) { OPENSSL_free(state->context.encoded); free(state); }
        data->state_data = NULL;
        return 0;
    }
    char path[4096];
    if (data->union_choice != 1 || !data->file || !to_unix_path(data->file->path, path, sizeof path))
        return TRUST_E_NOSIGNATURE;
    int no_signature = 0;
    char *argv[] = { "osslsigncode", "verify", "-in", path, NULL };
    int rc = run_osslsigncode(argv, &no_signature);
    if (rc != 0) return no_signature ? TRUST_E_NOSIGNATURE : TRUST_E_BAD_DIGEST;
    if (data->state_action == 1) {
        data->state_data = read_signer(path);
        if (!data->state_data) return TRUST_E_SUBJECT_NOT_TRUSTED;
    }
    return 0;
}

/* The provider data, its first signer and that signer's first certificate are one record here. */
void *WTHelperProvDataFromStateData(void *state) { return state; }

void *WTHelperGetProvSignerFromChain(void *provider, uint32_t signer, int counter, uint32_t index) {
    return signer == 0 && !counter && index == 0 ? provider : NULL;
}

void *WTHelperGetProvCertFromChain(void *signer, uint32_t cert) {
    return signer && cert == 0 ? &((signer_state *)signer)->cert : NULL;
}
