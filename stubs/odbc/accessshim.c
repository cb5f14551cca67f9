/* Stand-in for the Access driver behind the OrilinkWinDB DSN: an ODBC driver that
   hands every call on to Debian's SQLite ODBC driver (linked in, so that the
   driver manager finds its functions), and rewrites the Access SQL forms that
   OilDbHandler sends (top N, #date#, AUTOINCREMENT PRIMARY KEY) into SQLite's
   in SQLExecDirect and SQLPrepare. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <sql.h>

typedef SQLRETURN (*sql_call)(SQLHSTMT, SQLCHAR *, SQLINTEGER);

static char *rewrite(const char *in)
{
    size_t n = strlen(in);
    char *out = malloc(n + 64), *o = out;
    const char *top = NULL;
    int quoted = 0, limit = 0;
    for (const char *p = in; *p; p++)
    {
        if (*p == '\'')
            quoted = !quoted;
        if (!quoted && !top && !strncasecmp(p, "select top ", 11) && (p == in || !isalnum((unsigned char)p[-1])))
        {
            o += sprintf(o, "select ");
            limit = strtol(p + 11, (char **)&top, 10);
            p = top;
            continue;
        }
        if (!quoted && !strncasecmp(p, "AUTOINCREMENT PRIMARY KEY", 25))
        {
            o += sprintf(o, "INTEGER PRIMARY KEY AUTOINCREMENT");
            p += 24;
            continue;
        }
        *o++ = (*p == '#' && !quoted) ? '\'' : *p;
    }
    while (top && o > out && (isspace((unsigned char)o[-1]) || o[-1] == ';'))
        o--;
    if (top)
        o += sprintf(o, " limit %d", limit);
    *o = 0;
    return out;
}

static SQLRETURN call_on(const char *name, SQLHSTMT stmt, SQLCHAR *sql, SQLINTEGER len)
{
    char *text = len == SQL_NTS ? strdup((char *)sql) : strndup((char *)sql, len);
    char *done = rewrite(text);
    SQLRETURN rc = ((sql_call)dlsym(RTLD_NEXT, name))(stmt, (SQLCHAR *)done, SQL_NTS);
    free(text);
    free(done);
    return rc;
}

SQLRETURN SQL_API SQLExecDirect(SQLHSTMT stmt, SQLCHAR *sql, SQLINTEGER len)
{
    return call_on("SQLExecDirect", stmt, sql, len);
}

SQLRETURN SQL_API SQLPrepare(SQLHSTMT stmt, SQLCHAR *sql, SQLINTEGER len)
{
    return call_on("SQLPrepare", stmt, sql, len);
}
