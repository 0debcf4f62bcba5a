/*
 * Rejects an update script unless everything it changes is named with the PLATI_ prefix and it
 * uses none of a fixed set of session and shell commands. Lex turns the text into upper-cased word
 * and symbol tokens, dropping whitespace and comments and marking single-quoted strings as
 * literals. Validate walks those tokens and passes the name after each data or schema keyword to
 * RequirePlati. Constant text given to EXECUTE STATEMENT is validated again one level deeper. A
 * final pass over the raw text checks that SET TERM changes chain correctly and end with the
 * separator back at a semicolon.
 */
using System.Text;
using System.Text.RegularExpressions;
namespace Plati;
static class SqlUpdatePolicy
{
 /// <summary>
 /// Literal is true only for single-quoted strings, and At returns an empty word for literals, so
 /// string contents never count as keywords or names.
 /// </summary>
 private record Token(string Text,bool Literal=false);
 private static List<Token> Lex(string sql)
 {
  var tokens=new List<Token>();
  int i=0;while(i<sql.Length)
  {
   char c=sql[i];
   if(char.IsWhiteSpace(c)){i++;continue;}
   if(c=='-'&&i+1<sql.Length&&sql[i+1]=='-'){while(i<sql.Length&&sql[i]!='\n')i++;continue;}
   // An unterminated block comment throws, so it cannot swallow the rest of the script unchecked.
   if(c=='/'&&i+1<sql.Length&&sql[i+1]=='*'){int e=sql.IndexOf("*/",i+2,StringComparison.Ordinal);if(e<0)throw new InvalidDataException("Comentariu SQL neinchis.");i=e+2;continue;}
   if(c=='\''||c=='"')
   {
    char q=c;bool closed=false;var b=new StringBuilder();i++;
    while(i<sql.Length)
    {
     c=sql[i++];
     // A doubled quote inside a string is an escaped quote, so 'it''s' yields it's and the string
     // continues.
     if(c==q){if(i<sql.Length&&sql[i]==q){b.Append(q);i++;continue;}closed=true;break;}
     b.Append(c);
    }
    if(!closed)throw new InvalidDataException("Text SQL neinchis.");
    // Double-quoted identifiers are upper-cased and kept as non-literal names, so "plati_x" is
    // checked as PLATI_X.
    tokens.Add(new(q==39?b.ToString():b.ToString().ToUpperInvariant(),q==39));continue;
   }
   if(char.IsLetter(c)||c=='$'||c=='_'){int s=i++;while(i<sql.Length&&(char.IsLetterOrDigit(sql[i])||sql[i]=='$'||sql[i]=='_'))i++;tokens.Add(new(sql[s..i].ToUpperInvariant()));continue;}
   tokens.Add(new(c.ToString()));i++;
  }
  return tokens;
 }
 internal static void Validate(string sql,int depth=0)
 {
  if(depth>8)throw new InvalidDataException("SQL dinamic prea adanc.");
  var tokens=Lex(sql);
  var prohibited=new HashSet<string>{"CONNECT","DISCONNECT","INPUT","OUTPUT","SHELL","QUIT","EXIT","GRANT","REVOKE","RECREATE","AUTOCOMMIT","EXTERNAL"};
  for(int i=0;i<tokens.Count;i++)
  {
   if(!tokens[i].Literal){string word=At(i);
   if(prohibited.Contains(word))throw new InvalidDataException("Comanda nepermisa in update.sql: "+word);
   if(word=="EXECUTE")
   {
    if(At(i+1)=="STATEMENT")
    {
     // Only the exact form EXECUTE STATEMENT 'text' followed by ; or ^ passes, so :X or 'a'||'b'
     // throws before any recursion.
     if(i+2>=tokens.Count||!tokens[i+2].Literal||At(i+3)is not(";"or"^"))throw new InvalidDataException("EXECUTE STATEMENT necesita un text SQL constant, fara concatenare.");
     Validate(tokens[i+2].Text,depth+1);
    }
    else if(At(i+1)!="BLOCK")throw new InvalidDataException("Este permis numai EXECUTE BLOCK / STATEMENT constant.");
   }
   if(word=="INSERT"&&At(i+1)=="INTO")RequirePlati(i+2);
   // Skips the UPDATE of UPDATE OR INSERT, the UPDATE in trigger event lists such as BEFORE
   // UPDATE or INSERT OR UPDATE, and the ON UPDATE action of a foreign key, where no table name
   // follows.
   if(word=="UPDATE"&&At(i+1)!="OR"&&At(i-1)is not("BEFORE"or"AFTER"or"OR"or"ON"))RequirePlati(i+1);
   if(word=="DELETE"&&At(i+1)=="FROM")RequirePlati(i+2);
   if(word=="MERGE")
   {
    if(At(i+1)!="INTO")throw new InvalidDataException("MERGE neacceptat.");
    RequirePlati(i+2);
   }
   if(word=="REFERENCES")RequirePlati(i+1);
   if(word=="GEN_ID")
   {
    if(At(i+1)!="(")throw new InvalidDataException("GEN_ID invalid.");
    RequirePlati(i+2);
   }
   if(word=="NEXT"&&At(i+1)=="VALUE"&&At(i+2)=="FOR")RequirePlati(i+3);
   if(word is("CREATE"or"ALTER"or"DROP"))
   {
    // DROP CONSTRAINT and the DROP or ALTER of a column inside ALTER TABLE, which never start a
    // statement, and the ALTER of CREATE OR ALTER are skipped because the enclosing statement
    // already had its name checked.
    if(word=="DROP"&&At(i+1)=="CONSTRAINT"||word=="ALTER"&&At(i-1)=="OR"||word!="CREATE"&&At(i-1)is not(""or";"or"^"))continue;
    int p=i+1;
    if(At(p)=="OR"&&At(p+1)=="ALTER")p+=2;
    if(At(p)=="UNIQUE")p++;
    string kind=At(p);
    if(kind is not("TABLE"or"INDEX"or"TRIGGER"or"GENERATOR"or"EXCEPTION"))throw new InvalidDataException("Tip DDL neacceptat in update.sql: "+kind);
    // Index names may also start with IX_PLATI_; no other kind gets that allowance.
    RequirePlati(p+1,kind=="INDEX");
    if(word=="CREATE"&&kind is("INDEX"or"TRIGGER"))
    {
     // Scans forward within the same statement to ON for an index, or to the first FOR or ON for
     // a trigger (FOR before its events, ON after them), so CREATE INDEX PLATI_X ON PARTENERI
     // still fails on the table name and a later NEXT VALUE FOR in the body is not taken for it.
     string marker=kind=="INDEX"?"ON":"FOR";int m=p+2;
     while(m<tokens.Count&&At(m)!=marker&&At(m)!="ON"&&At(m)is not(";"or"^"))m++;
     if(At(m)!=marker&&At(m)!="ON")throw new InvalidDataException("Lipseste tabelul pentru "+kind);
     RequirePlati(m+1);
    }
   }
   if(word=="SET")
   {
    // Only SET at the start of a statement is a script option; the SET in UPDATE ... SET is
    // skipped here.
    if(i!=0&&At(i-1)is not(";"or"^"))continue;
    string opt=At(i+1);
    if(opt is not("BAIL"or"AUTODDL"or"TERM"or"LIST"or"TRANSACTION"or"GENERATOR"))throw new InvalidDataException("SET neacceptat: "+opt);
    if(opt=="BAIL"&&At(i+2)!="ON"||(opt=="AUTODDL"&&At(i+2)!="OFF"))throw new InvalidDataException("update.sql necesita BAIL ON si AUTODDL OFF.");
    if(opt=="GENERATOR")RequirePlati(i+2);
   }}
  }
  char separator=';';
  // Each SET TERM line must name the current separator as its old one: SET TERM ^ ; moves ; to ^,
  // and SET TERM ; ^ moves it back to ;.
  foreach(Match term in Regex.Matches(sql,@"(?im)^\s*SET\s+TERM\s+(\S)\s+(\S)\s*$"))
  {
   if(term.Groups[2].Value[0]!=separator)throw new InvalidDataException("SET TERM incorect.");
   separator=term.Groups[1].Value[0];
  }
  if(separator!=';')throw new InvalidDataException("Restabiliti separatorul SQL cu SET TERM ; ^ la sfarsitul fisierului.");
  string At(int i)=>i>=0&&i<tokens.Count&&!tokens[i].Literal?tokens[i].Text:"";
  // Both the prefix test and the pattern must hold, so PLATI_ alone, an empty word or a name with
  // other characters is refused.
  void RequirePlati(int i,bool index=false){if(!At(i).StartsWith("PLATI_",StringComparison.Ordinal)&&!(index&&At(i).StartsWith("IX_PLATI_",StringComparison.Ordinal))||!Regex.IsMatch(At(i),@"^(?:IX_)?PLATI_[A-Z0-9_]+$"))throw new InvalidDataException("update.sql poate modifica numai obiecte PLATI_. Obiect neacceptat: "+At(i));}
 }
}
