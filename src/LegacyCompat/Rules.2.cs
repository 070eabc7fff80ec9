using Mono.Cecil;
using Mono.Cecil.Cil;

namespace LegacyCompat;
