/*
 * スタンドイン: Windows の kernel32 の GetPrivateProfileString（INI ファイルの値を読む）。
 * Mono は DllImport("kernel32.dll") を実行ファイルの横の libkernel32.so に解決する。
 * セクション名・キー名は大文字小文字を区別せず、値の前後の空白と囲みの引用符を除く。
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = '\0';
    return s;
}

static int copy_out(const char *value, char *ret, int size)
{
    int n;
    if (ret == NULL || size <= 0) return 0;
    n = (int)strlen(value);
    if (n > size - 1) n = size - 1;
    memcpy(ret, value, n);
    ret[n] = '\0';
    return n;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *file)
{
    char line[10240];
    int in_section = 0;
    FILE *fp = fopen(file, "r");
    if (fp == NULL) return copy_out(def ? def : "", ret, size);
    while (fgets(line, sizeof line, fp) != NULL) {
        char *s = line, *eq;
        if (strncmp(s, "\xEF\xBB\xBF", 3) == 0) s += 3;
        s = trim(s);
        if (*s == ';' || *s == '#' || *s == '\0') continue;
        if (*s == '[') {
            char *close = strchr(s, ']');
            if (close == NULL) continue;
            *close = '\0';
            in_section = strcasecmp(trim(s + 1), section) == 0;
            continue;
        }
        if (!in_section || (eq = strchr(s, '=')) == NULL) continue;
        *eq = '\0';
        if (strcasecmp(trim(s), key) == 0) {
            char *v = trim(eq + 1);
            size_t n = strlen(v);
            if (n >= 2 && (v[0] == '"' || v[0] == '\'') && v[n - 1] == v[0]) { v[n - 1] = '\0'; v++; }
            fclose(fp);
            return copy_out(v, ret, size);
        }
    }
    fclose(fp);
    return copy_out(def ? def : "", ret, size);
}

int GetPrivateProfileStringA(const char *section, const char *key, const char *def,
                             char *ret, int size, const char *file)
{
    return GetPrivateProfileString(section, key, def, ret, size, file);
}
