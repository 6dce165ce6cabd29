/*
 * Substituto do spooler de impressão do Windows (winspool.drv), do GDI de impressão (gdi32.dll) e do
 * SetupAPI (setupapi.dll) fora do Windows. Não é o Windows: só as funções que o agente chama por
 * P/Invoke, com as mesmas assinaturas (texto em UTF-16, o erro do Win32 em errno).
 *
 * As impressoras são pastas dentro da pasta da variável ELVELIA_SPOOLER:
 *   <Nome>/driver     o nome do driver        <Nome>/porta    o nome da porta
 *   <Nome>/padrao     existe na impressora padrão
 *   <Nome>/offline    existe na impressora desligada: o trabalho fica na fila até ser apagado
 *   <Nome>/fila/<id>  o trabalho na fila      <Nome>/impressos/<id>  o trabalho que saiu
 * Um trabalho RAW guarda os bytes; um trabalho de página guarda as linhas do TextOut, com \f entre as
 * páginas. O SetupAPI responde os dispositivos desta máquina: nenhuma porta COM.
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar;
typedef int BOOL;

#define ERRO_BUFFER_PEQUENO 122
#define ERRO_PARAMETRO_INVALIDO 87
#define ERRO_IMPRESSORA_INEXISTENTE 1801
#define ERRO_SEM_MAIS_ITENS 259
#define JOB_STATUS_OFFLINE 0x20
#define JOB_CONTROL_DELETE 5

/* ------------------------------------------------------------------ texto e pastas */

static char *utf8(const wchar *w, int n)
{
    if (!w) return NULL;
    if (n < 0) for (n = 0; w[n]; n++) {}
    char *s = malloc((size_t)n * 3 + 1), *p = s;
    for (int i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return s;
}

/* Escreve o texto em UTF-16 (com o zero do fim) em destino e devolve quantas unidades ocupou. */
static int utf16(const char *s, wchar *destino)
{
    int n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 0x07) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            if (destino) { destino[n] = (wchar)(0xD800 + ((c - 0x10000) >> 10)); destino[n + 1] = (wchar)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
            n += 2;
        } else {
            if (destino) destino[n] = (wchar)c;
            n++;
        }
    }
    if (destino) destino[n] = 0;
    return n + 1;
}

static const char *raiz(void)
{
    const char *r = getenv("ELVELIA_SPOOLER");
    return r && *r ? r : NULL;
}

static char *caminho(const char *impressora, const char *parte)
{
    const char *r = raiz();
    if (!r || !impressora || !*impressora || strchr(impressora, '/')) return NULL;
    char *c = malloc(strlen(r) + strlen(impressora) + (parte ? strlen(parte) : 0) + 3);
    sprintf(c, "%s/%s%s%s", r, impressora, parte ? "/" : "", parte ? parte : "");
    return c;
}

static int existe(const char *impressora, const char *parte)
{
    char *c = caminho(impressora, parte);
    struct stat st;
    int sim = c && stat(c, &st) == 0;
    free(c);
    return sim;
}

/* A primeira linha do arquivo, sem a quebra; "" quando não há arquivo. */
static char *ler(const char *impressora, const char *parte)
{
    char *c = caminho(impressora, parte), linha[512] = "";
    FILE *f = c ? fopen(c, "r") : NULL;
    if (f) { if (!fgets(linha, sizeof linha, f)) linha[0] = 0; fclose(f); }
    free(c);
    linha[strcspn(linha, "\r\n")] = 0;
    return strdup(linha);
}

static char *arquivoDoTrabalho(const char *impressora, const char *pasta, int id)
{
    char parte[64];
    snprintf(parte, sizeof parte, "%s/%d", pasta, id);
    return caminho(impressora, parte);
}

/* O id do próximo trabalho, contado num arquivo da raiz. */
static int proximoTrabalho(void)
{
    char *contador = malloc(strlen(raiz()) + 16);
    sprintf(contador, "%s/.trabalhos", raiz());
    int id = 0;
    FILE *f = fopen(contador, "r");
    if (f) { if (fscanf(f, "%d", &id) != 1) id = 0; fclose(f); }
    f = fopen(contador, "w");
    if (f) { fprintf(f, "%d\n", ++id); fclose(f); }
    free(contador);
    return id;
}

/* Abre o arquivo de um trabalho novo na fila e devolve o id, ou 0. */
static int novoTrabalho(const char *impressora, FILE **arquivo)
{
    int id = proximoTrabalho();
    char *fila = caminho(impressora, "fila"), *nome = arquivoDoTrabalho(impressora, "fila", id);
    mkdir(fila, 0777);
    *arquivo = nome ? fopen(nome, "wb") : NULL;
    free(fila);
    free(nome);
    return *arquivo ? id : 0;
}

/* O trabalho terminou de chegar: sai da fila, a não ser com a impressora desligada. */
static void terminarTrabalho(const char *impressora, int id)
{
    if (existe(impressora, "offline")) return;
    char *pasta = caminho(impressora, "impressos"), *de = arquivoDoTrabalho(impressora, "fila", id),
         *para = arquivoDoTrabalho(impressora, "impressos", id);
    mkdir(pasta, 0777);
    rename(de, para);
    free(pasta); free(de); free(para);
}

static void apagarTrabalho(const char *impressora, int id)
{
    char *nome = arquivoDoTrabalho(impressora, "fila", id);
    unlink(nome);
    free(nome);
}

/* ------------------------------------------------------------------ winspool.drv */

typedef struct { char *nome; FILE *arquivo; int trabalho; } Impressora;

typedef struct {
    wchar *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    wchar *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PrinterInfo2;

typedef struct {
    uint32_t JobId;
    wchar *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    uint32_t Status, Priority, Position, TotalPages, PagesPrinted;
    uint16_t Submitted[8];
} JobInfo1;

typedef struct { wchar *pDocName, *pOutputFile, *pDatatype; } DocInfo1;

static int compararNomes(const void *a, const void *b) { return strcmp(*(char *const *)a, *(char *const *)b); }

/* Os nomes das impressoras (as pastas da raiz), em ordem. */
static int listar(char ***nomes)
{
    *nomes = NULL;
    DIR *d = raiz() ? opendir(raiz()) : NULL;
    if (!d) return 0;
    int n = 0;
    for (struct dirent *e; (e = readdir(d));) {
        if (e->d_name[0] == '.' || !existe(e->d_name, "driver")) continue;
        *nomes = realloc(*nomes, sizeof(char *) * (n + 1));
        (*nomes)[n++] = strdup(e->d_name);
    }
    closedir(d);
    qsort(*nomes, n, sizeof(char *), compararNomes);
    return n;
}

/* Preenche os PRINTER_INFO_2 no começo do buffer e os textos depois deles; devolve o tamanho total. */
static int preencher(char **nomes, int n, unsigned char *buffer, int tamanho)
{
    int total = n * (int)sizeof(PrinterInfo2);
    for (int i = 0; i < n; i++) {
        char *porta = ler(nomes[i], "porta"), *driver = ler(nomes[i], "driver");
        const char *textos[3] = { nomes[i], porta, driver };
        wchar *onde[3];
        for (int t = 0; t < 3; t++) {
            int unidades = utf16(textos[t], NULL);
            onde[t] = buffer && total + unidades * 2 <= tamanho ? (wchar *)(buffer + total) : NULL;
            if (onde[t]) utf16(textos[t], onde[t]);
            total += unidades * 2;
        }
        if (buffer && (i + 1) * (int)sizeof(PrinterInfo2) <= tamanho) {
            PrinterInfo2 *info = (PrinterInfo2 *)buffer + i;
            memset(info, 0, sizeof *info);
            info->pPrinterName = onde[0];
            info->pPortName = onde[1];
            info->pDriverName = onde[2];
        }
        free(porta); free(driver);
    }
    return total;
}

BOOL EnumPrintersW(int flags, wchar *nome, int nivel, unsigned char *buffer, int tamanho, int *necessario, int *quantas)
{
    (void)flags; (void)nome; (void)nivel;
    char **nomes;
    int n = listar(&nomes);
    *necessario = preencher(nomes, n, NULL, 0);
    *quantas = 0;
    BOOL ok = buffer && tamanho >= *necessario;
    if (ok) { preencher(nomes, n, buffer, tamanho); *quantas = n; }
    else errno = ERRO_BUFFER_PEQUENO;
    for (int i = 0; i < n; i++) free(nomes[i]);
    free(nomes);
    return ok;
}

BOOL GetDefaultPrinterW(wchar *buffer, int *tamanho)
{
    char **nomes;
    int n = listar(&nomes);
    const char *padrao = NULL;
    for (int i = 0; i < n && !padrao; i++)
        if (existe(nomes[i], "padrao")) padrao = nomes[i];
    BOOL ok = 0;
    if (!padrao) { *tamanho = 0; errno = 2; }
    else {
        int unidades = utf16(padrao, NULL);
        ok = buffer && *tamanho >= unidades;
        if (ok) utf16(padrao, buffer);
        else errno = ERRO_BUFFER_PEQUENO;
        *tamanho = unidades;
    }
    for (int i = 0; i < n; i++) free(nomes[i]);
    free(nomes);
    return ok;
}

BOOL OpenPrinterW(wchar *nome, Impressora **impressora, void *padroes)
{
    (void)padroes;
    char *n = utf8(nome, -1);
    *impressora = NULL;
    if (!n || !existe(n, "driver")) { free(n); errno = ERRO_IMPRESSORA_INEXISTENTE; return 0; }
    *impressora = calloc(1, sizeof(Impressora));
    (*impressora)->nome = n;
    return 1;
}

BOOL ClosePrinter(Impressora *impressora)
{
    if (!impressora) return 0;
    if (impressora->arquivo) fclose(impressora->arquivo);
    free(impressora->nome);
    free(impressora);
    return 1;
}

BOOL GetPrinterW(Impressora *impressora, int nivel, unsigned char *buffer, int tamanho, int *necessario)
{
    (void)nivel;
    *necessario = preencher(&impressora->nome, 1, NULL, 0);
    if (!buffer || tamanho < *necessario) { errno = ERRO_BUFFER_PEQUENO; return 0; }
    preencher(&impressora->nome, 1, buffer, tamanho);
    return 1;
}

int StartDocPrinterW(Impressora *impressora, int nivel, DocInfo1 *info)
{
    (void)nivel; (void)info;
    impressora->trabalho = novoTrabalho(impressora->nome, &impressora->arquivo);
    if (!impressora->trabalho) errno = ERRO_IMPRESSORA_INEXISTENTE;
    return impressora->trabalho;
}

BOOL StartPagePrinter(Impressora *impressora) { return impressora->arquivo != NULL; }

BOOL EndPagePrinter(Impressora *impressora) { return impressora->arquivo != NULL; }

BOOL WritePrinter(Impressora *impressora, const void *dados, int tamanho, int *escritos)
{
    *escritos = impressora->arquivo ? (int)fwrite(dados, 1, (size_t)tamanho, impressora->arquivo) : 0;
    return impressora->arquivo != NULL;
}

BOOL EndDocPrinter(Impressora *impressora)
{
    if (!impressora->arquivo) return 0;
    fclose(impressora->arquivo);
    impressora->arquivo = NULL;
    terminarTrabalho(impressora->nome, impressora->trabalho);
    return 1;
}

BOOL AbortPrinter(Impressora *impressora)
{
    if (impressora->arquivo) fclose(impressora->arquivo);
    impressora->arquivo = NULL;
    apagarTrabalho(impressora->nome, impressora->trabalho);
    return 1;
}

BOOL GetJobW(Impressora *impressora, int id, int nivel, unsigned char *buffer, int tamanho, int *necessario)
{
    (void)nivel;
    char *nome = arquivoDoTrabalho(impressora->nome, "fila", id);
    int naFila = access(nome, F_OK) == 0;
    free(nome);
    *necessario = 0;
    if (!naFila) { errno = ERRO_PARAMETRO_INVALIDO; return 0; }
    int offline = existe(impressora->nome, "offline");
    static const char texto[] = "Offline";
    *necessario = (int)sizeof(JobInfo1) + (offline ? utf16(texto, NULL) * 2 : 0);
    if (!buffer || tamanho < *necessario) { errno = ERRO_BUFFER_PEQUENO; return 0; }
    JobInfo1 *info = (JobInfo1 *)buffer;
    memset(info, 0, sizeof *info);
    info->JobId = (uint32_t)id;
    info->Status = offline ? JOB_STATUS_OFFLINE : 0;
    if (offline) { info->pStatus = (wchar *)(buffer + sizeof(JobInfo1)); utf16(texto, info->pStatus); }
    return 1;
}

BOOL SetJobW(Impressora *impressora, int id, int nivel, void *info, int comando)
{
    (void)nivel; (void)info;
    char *nome = arquivoDoTrabalho(impressora->nome, "fila", id);
    int apagou = comando == JOB_CONTROL_DELETE && unlink(nome) == 0;
    free(nome);
    if (!apagou) errno = ERRO_PARAMETRO_INVALIDO;
    return apagou;
}

/* ------------------------------------------------------------------ gdi32.dll */

typedef struct { int altura, largura; } Fonte;
typedef struct { char *impressora; FILE *arquivo; char *saida; int trabalho, paginas; Fonte *fonte; } Contexto;
typedef struct { int cbSize; wchar *lpszDocName, *lpszOutput, *lpszDatatype; uint32_t fwType; } DocInfoW;

/* 300 dpi numa folha A4. */
enum { Dpi = 300, LarguraA4 = 2480, AlturaA4 = 3508 };

Contexto *CreateDCW(wchar *driver, wchar *dispositivo, wchar *porta, void *modo)
{
    (void)driver; (void)porta; (void)modo;
    char *nome = utf8(dispositivo, -1);
    if (!nome || !existe(nome, "driver")) { free(nome); errno = ERRO_IMPRESSORA_INEXISTENTE; return NULL; }
    Contexto *dc = calloc(1, sizeof(Contexto));
    dc->impressora = nome;
    return dc;
}

BOOL DeleteDC(Contexto *dc)
{
    if (!dc) return 0;
    if (dc->arquivo) fclose(dc->arquivo);
    free(dc->impressora);
    free(dc->saida);
    free(dc);
    return 1;
}

int GetDeviceCaps(Contexto *dc, int indice)
{
    (void)dc;
    switch (indice) {
    case 88: case 90: return Dpi;
    case 8: return LarguraA4;
    case 10: return AlturaA4;
    default: return 0;
    }
}

Fonte *CreateFontW(int altura, int largura, int e, int o, int peso, uint32_t i, uint32_t u, uint32_t s, uint32_t c,
                   uint32_t op, uint32_t cp, uint32_t q, uint32_t pf, wchar *face)
{
    (void)e; (void)o; (void)peso; (void)i; (void)u; (void)s; (void)c; (void)op; (void)cp; (void)q; (void)pf; (void)face;
    Fonte *f = malloc(sizeof(Fonte));
    f->altura = abs(altura);
    f->largura = largura > 0 ? largura : abs(altura) * 6 / 10;
    if (f->largura < 1) f->largura = 1;
    return f;
}

void *SelectObject(Contexto *dc, Fonte *fonte)
{
    Fonte *anterior = dc->fonte;
    dc->fonte = fonte;
    return anterior;
}

BOOL DeleteObject(Fonte *fonte) { free(fonte); return 1; }

BOOL GetTextExtentPoint32W(Contexto *dc, wchar *texto, int n, int tamanho[2])
{
    (void)texto;
    if (!dc->fonte) return 0;
    tamanho[0] = n * dc->fonte->largura;
    tamanho[1] = dc->fonte->altura;
    return 1;
}

/* Com arquivo de saída o documento vai para o arquivo; sem ele, para a fila da impressora. */
int StartDocW(Contexto *dc, DocInfoW *info)
{
    dc->saida = utf8(info->lpszOutput, -1);
    if (dc->saida) {
        dc->arquivo = fopen(dc->saida, "w");
        dc->trabalho = dc->arquivo ? proximoTrabalho() : 0;
    } else {
        dc->trabalho = novoTrabalho(dc->impressora, &dc->arquivo);
    }
    if (!dc->trabalho) errno = ERRO_IMPRESSORA_INEXISTENTE;
    return dc->trabalho;
}

int StartPage(Contexto *dc)
{
    if (!dc->arquivo) return 0;
    if (dc->paginas++) fputs("\f\n", dc->arquivo);
    return 1;
}

int EndPage(Contexto *dc) { return dc->arquivo != NULL; }

BOOL TextOutW(Contexto *dc, int x, int y, wchar *texto, int n)
{
    (void)x; (void)y;
    if (!dc->arquivo) return 0;
    char *linha = utf8(texto, n);
    fprintf(dc->arquivo, "%s\n", linha);
    free(linha);
    return 1;
}

int EndDoc(Contexto *dc)
{
    if (!dc->arquivo) return 0;
    fclose(dc->arquivo);
    dc->arquivo = NULL;
    if (!dc->saida) terminarTrabalho(dc->impressora, dc->trabalho);
    return 1;
}

int AbortDoc(Contexto *dc)
{
    if (dc->arquivo) fclose(dc->arquivo);
    dc->arquivo = NULL;
    if (dc->saida) unlink(dc->saida);
    else apagarTrabalho(dc->impressora, dc->trabalho);
    return 1;
}

/* ------------------------------------------------------------------ setupapi.dll */

/* Um conjunto vazio: esta máquina não tem porta COM. */
void *SetupDiGetClassDevsW(void *classe, wchar *enumerador, void *janela, int flags)
{
    (void)classe; (void)enumerador; (void)janela; (void)flags;
    static int conjunto;
    return &conjunto;
}

BOOL SetupDiEnumDeviceInfo(void *conjunto, int indice, void *dispositivo)
{
    (void)conjunto; (void)indice; (void)dispositivo;
    errno = ERRO_SEM_MAIS_ITENS;
    return 0;
}

BOOL SetupDiGetDeviceRegistryPropertyW(void *conjunto, void *dispositivo, int propriedade, int *tipo, void *buffer, int tamanho, int *necessario)
{
    (void)conjunto; (void)dispositivo; (void)propriedade; (void)buffer; (void)tamanho;
    *tipo = 0;
    *necessario = 0;
    errno = ERRO_PARAMETRO_INVALIDO;
    return 0;
}

void *SetupDiOpenDevRegKey(void *conjunto, void *dispositivo, int escopo, int perfil, int tipo, int acesso)
{
    (void)conjunto; (void)dispositivo; (void)escopo; (void)perfil; (void)tipo; (void)acesso;
    errno = ERRO_PARAMETRO_INVALIDO;
    return (void *)(intptr_t)-1;
}

BOOL SetupDiDestroyDeviceInfoList(void *conjunto) { (void)conjunto; return 1; }
