/*
 * Internal enums for progress operations, tests and comparisons, hidden outside this assembly.
 */
using Protocol1401.Domain;namespace Protocol1401.Combat;internal enum ProgressOp{Set,Add,If,Repeat,Alarm,Call}
internal enum ProgressTest{Always,All,Any,Not,Entity,Variable,Goal,Context}
internal enum ProgressComparison{Eq,Ne,Lt,Le,Gt,Ge}
