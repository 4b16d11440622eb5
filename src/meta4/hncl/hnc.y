/* HNC grammar. The hncl build turns bison's report on it (bison --xml) into the
   tables hnc.digital and hnc.grammar, which the compiler loads beside hncl.dll.

   The compiler fixes some numbers, so the order of this file matters:
   - terms are numbered from 1 in the order of the %token lines; the lexer sets
     2 (identifier), 52 (?name), 59 ($?), 63 ($?name) and 67 (?*name*) itself
     and looks every other term up by its spelling;
   - rules are numbered from 1 in the order they stand here (0 is bison's start
     rule); hncl acts on 21 (typedef), 22 (import), 39 (integral type),
     42 to 56 and 179 (the type keywords) and 137 (string constant).
   A rule that holds an identifier pops it from the lexer's stack when it
   reduces, so no such rule may reduce on an identifier lookahead: lists of
   identifiers recurse on the identifier itself, and a call's name waits in
   "callee" for the closing parenthesis. */

%expect 0

%token WILDCARD "?" IDENTIFIER "<identifier>" STRING "<string>" LPAREN "(" RPAREN ")"
%token NAMESPACE "namespace" USING "using" TYPEDEF "typedef" IMPORT "import" RULE "rule"
%token THEN "=>" BIND "<-" NOT "not" AND "and" OR "or" EXISTS "exists" TEST "test"
%token INT8 "int8" INT16 "int16" INT32 "int32" INT64 "int64"
%token UINT8 "uint8" UINT16 "uint16" UINT32 "uint32" UINT64 "uint64"
%token STRINGTYPE "string" BOOL "bool" ANY "any" LIST "list" VECTOR "vector" MAP "map" TIME "time" MESSAGE "message"
%token SLASH "/" SLASHASSIGN "/=" BANG "!" NOTEQUAL "!=" GREATER ">" GREATEREQUAL ">=" SHIFTRIGHT ">>"
%token ASSIGN "=" EQUAL "==" PLUS "+" INCREMENT "++" PLUSASSIGN "+=" COMMA "," CARET "^"
%token BAR "|" BARBAR "||" COLON ":" LBRACKET "["
%token VARIABLE "<variable>"
%token RBRACKET "]" SEMICOLON ";" DOT "." ELLIPSIS "..." MINUS "-" DECREMENT "--"
%token MULTIWILDCARD "$?"
%token MINUSASSIGN "-=" LESS "<" LESSEQUAL "<="
%token MULTIVARIABLE "<multifield variable>"
%token SHIFTLEFT "<<" STAR "*" STARASSIGN "*="
%token GLOBAL "<global variable>"

%start program

%%

/* 1 - 20: forms */
program: %empty | program form ;
form: namespace_decl | using_decl | typedef_decl | import_decl | declaration | rule_decl | call ;
forms: form | forms form ;
namespace_decl: "(" "namespace" "<identifier>" ")" | "(" "namespace" "<identifier>" forms ")" ;
using_decl: "(" "using" "<identifier>" ")" ;
declaration: "(" type declarators ")"
           | "(" type "<identifier>" members ")"
           | "(" type "<identifier>" members "=>" actions ")"
           | "(" type "<identifier>" "=>" actions ")" ;
members: declaration | declaration members ;

/* 21, 22 */
typedef_decl: "(" "typedef" "<identifier>" type ")" ;
import_decl: "(" "import" "<identifier>" ")" ;

/* 23 - 38: declared names and values */
declarators: %empty
           | "<identifier>" declarators
           | "<global variable>" declarators
           | "<identifier>" "=" initializer
           | "<global variable>" "=" initializer
           | "..." ;
initializer: "<identifier>" declarators | value declarators ;
variable: "<variable>" | "<multifield variable>" | "<global variable>" ;
value: variable | string | call | list | "(" type args ")" ;

/* 39 - 56 */
type: integral_type ;
operand: "<identifier>" | value ;
integral_type: "int8" | "int16" | "int32" | "int64" | "uint8" | "uint16" | "uint32" | "uint64"
             | "string" | "bool" | "any" | "list" | "vector" | "map" | "time" ;

/* 57 - 136: what a call holds; an operator alone is the function it names */
callee: "<identifier>" args
      | variable args
      | "?" args
      | "!" operand
      | "++" "<identifier>" | "++" variable
      | "--" "<identifier>" | "--" variable
      | "=" "<identifier>" operand | "=" variable operand
      | "+=" "<identifier>" operand | "+=" variable operand
      | "-=" "<identifier>" operand | "-=" variable operand
      | "*=" "<identifier>" operand | "*=" variable operand
      | "/=" "<identifier>" operand | "/=" variable operand
      | "==" "<identifier>" operand | "==" value operand
      | "!=" "<identifier>" operand | "!=" value operand
      | "<" "<identifier>" operand | "<" value operand
      | "<=" "<identifier>" operand | "<=" value operand
      | ">" "<identifier>" operand | ">" value operand
      | ">=" "<identifier>" operand | ">=" value operand
      | "<<" "<identifier>" operand | "<<" value operand
      | ">>" "<identifier>" operand | ">>" value operand
      | "/" "<identifier>" operand | "/" value operand
      | "^" "<identifier>" operand | "^" value operand
      | ":" "<identifier>" operand | ":" value operand
      | "." "<identifier>" operand | "." value operand
      | "..." "<identifier>" operand | "..." value operand
      | "+" args | "-" args | "*" args | "|" args | "||" args | "," args | ";" args ;
operator: "?" | "/" | "/=" | "!" | "!=" | ">" | ">=" | ">>" | "=" | "==" | "+" | "++" | "+="
        | "," | "^" | "|" | "||" | ":" | ";" | "." | "..." | "-" | "--" | "-=" | "<" | "<="
        | "<<" | "*" | "*=" ;

/* 137 */
string: "<string>" ;

/* 138 - 178: calls, lists and rules */
call: "(" callee ")" ;
list: "[" args "]" ;
args: %empty | "<identifier>" args | value args | operator args ;
rule_decl: "(" "rule" "<identifier>" conditions "=>" actions ")" ;
conditions: %empty | condition conditions ;
condition: pattern
         | "<variable>" "<-" pattern
         | "(" "not" conditions ")"
         | "(" "and" conditions ")"
         | "(" "or" conditions ")"
         | "(" "exists" conditions ")"
         | "(" "test" call ")" ;
pattern: "(" "<identifier>" fields ")" | "(" variable fields ")" ;
fields: %empty
      | "<identifier>" fields
      | "?" fields
      | "$?" fields
      | variable fields
      | string fields
      | pattern fields
      | field_list fields
      | ":" call fields
      | "=" call fields
      | "!" fields
      | "|" fields
      | "==" fields | "!=" fields | "<" fields | "<=" fields | ">" fields | ">=" fields ;
field_list: "[" fields "]" ;
actions: %empty | call actions | declaration actions | variable "<-" call actions ;

/* 179 */
integral_type: "message" ;

%%
