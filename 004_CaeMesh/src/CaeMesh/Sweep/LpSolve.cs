using System;
using System.IO;
using System.Runtime.InteropServices;
using CaeGlobals;

namespace CaeMesh
{
    /// <summary>
    /// Bindings to the lp_solve 5.5 library. Column and row ids are numbered from one, and a byte
    /// result is nonzero on success.
    /// </summary>
    internal static class LpSolve
    {
        /// <summary>
        /// A bare file name, so a call binds to a module of this name that is already loaded, or
        /// else to one found by the system's search order. The static constructor loads it ahead of
        /// any call.
        /// </summary>
        private const string _dllName = "lpsolve55.dll";

        // ── Constantes ───────────────────────────────────────
        /// <summary>Menor ou igual (&lt;=)</summary>
        public const int LE = 1;
        /// <summary>Maior ou igual (&gt;=)</summary>
        public const int GE = 2;
        /// <summary>Igualdade exata (=)</summary>
        public const int EQ = 3;
        /// <summary>Solução ótima encontrada</summary>
        public const int Optimal = 0;
        /// <summary>Solução subótima</summary>
        public const int SubOptimal = 1;
        /// <summary>Modelo inviável — sem solução</summary>
        public const int Infeasible = 2;
        /// <summary>Problema é ilimitado</summary>
        public const int Unbounded = 3;
        /// <summary>Estouro de tempo</summary>
        public const int Timeout = 7;
        /// <summary>Nível de mensagens: apenas críticas</summary>
        public const int Critical = 1;
        /// <summary>Infinito efetivo</summary>
        public const double Infinity = 1e30;


        // ── Windows API ───────────────────────────────────────
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);

        // ─── Construção e destruição ──────────────────────────

        /// <summary>
        /// Cria um novo modelo LP vazio.
        /// </summary>
        /// <param name="rows">Número de restrições.</param>
        /// <param name="columns">Número de variáveis do problema.</param>
        /// <returns>
        /// Ponteiro para o modelo LP. Retorna IntPtr.Zero se a alocação falhar.
        /// </returns>
        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr make_lp(int rows, int columns);

        /// <summary>
        /// Frees a model from make_lp. Call it exactly once per model, and never use the pointer
        /// again afterwards.
        /// </summary>
        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern void delete_lp(IntPtr lp);

        // ─── Construção do modelo ─────────────────────────────

        /// <summary>
        /// Ativa/desativa o "row mode" para adicionar restrições rapidamente.
        /// </summary>
        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern byte set_add_rowmode(IntPtr lp, byte turnOn);

        /// <summary>
        /// Define os coeficientes não-nulos da função objetivo usando
        /// representação esparsa.
        /// </summary>
        /// <param name="lp">Modelo LP.</param>
        /// <param name="count">Número de coeficientes não-nulos.</param>
        /// <param name="row">Array com os valores dos coeficientes.</param>
        /// <param name="columnIds">
        /// Array com os índices de coluna (base 1) dos coeficientes.
        /// </param>
        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern byte set_obj_fnex(
            IntPtr lp, int count,
            double[] row, int[] columnIds);

        /// <summary>
        /// Adiciona uma restrição linear em formato esparso.
        /// </summary>
        /// <param name="lp">Modelo LP.</param>
        /// <param name="count">Número de coeficientes não-nulos nesta linha.</param>
        /// <param name="row">Valores dos coeficientes.</param>
        /// <param name="columnIds">Índices de coluna (base 1).</param>
        /// <param name="constraintType">
        /// LE (=1), GE (=2) ou EQ (=3).
        /// </param>
        /// <param name="rightHandSide">Lado direito da restrição.</param>
        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern byte add_constraintex(
            IntPtr lp, int count,
            double[] row, int[] columnIds,
            int constraintType, double rightHandSide);

        /// <summary>
        /// Define os limites inferior e superior de uma variável.
        /// </summary>
        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern byte set_bounds(
            IntPtr lp, int columnId,
            double lower, double upper);

        /// <summary>
        /// Marca uma variável como obrigatoriamente inteira.
        /// </summary>
        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern byte set_int(IntPtr lp, int columnId, byte mustBeInteger);

        // ─── Parâmetros do modelo ─────────────────────────────

        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern void set_minim(IntPtr lp);

        /// <summary>
        /// A higher level prints more messages. Critical (1) keeps only the most serious ones.
        /// </summary>
        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern void set_verbose(IntPtr lp, int verbose);

        /// <summary>
        /// Limits each solve to this many seconds. Over the limit, solve stops short of a certified
        /// optimum.
        /// </summary>
        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern void set_timeout(IntPtr lp, int seconds);

        /// <summary>
        /// With a nonzero absolute flag, the gap is in units of the objective rather than a
        /// fraction of it. The search may stop once it is proven to be within that gap.
        /// </summary>
        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern void set_mip_gap(IntPtr lp, byte absolute, double gap);

        // ─── Resolução e leitura do resultado ─────────────────

        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int solve(IntPtr lp);

        /// <summary>
        /// The objective value of the last solve.
        /// </summary>
        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern double get_objective(IntPtr lp);

        /// <summary>
        /// Copia os valores das variáveis da solução.
        /// </summary>
        /// <param name="lp">Modelo LP já resolvido.</param>
        /// <param name="values">
        /// Array pré-alocado com tamanho >= columns. Preenchido com as soluções.
        /// </param>
        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern byte get_variables(IntPtr lp, double[] values);

        /// <summary>
        /// Salva o modelo em formato texto (.lp).
        /// </summary>
        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern byte write_lp(IntPtr lp, [MarshalAs(UnmanagedType.LPStr)] string fileName);

        /// <summary>Associa um nome a uma variável (coluna).</summary>
        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern byte set_col_name(
            IntPtr lp, int columnId,
            [MarshalAs(UnmanagedType.LPStr)] string name);

        /// <summary>Associa um nome a uma restrição (linha).</summary>
        [DllImport(_dllName, CallingConvention = CallingConvention.StdCall)]
        public static extern byte set_row_name(
            IntPtr lp, int rowId,
            [MarshalAs(UnmanagedType.LPStr)] string name);


        /// <summary>
        /// Loads the library by its full path beside this assembly before any import is called.
        /// Every extern call binds to that module rather than to one found elsewhere. When the file
        /// is missing or the load fails, nothing happens here, and a missing library shows up at
        /// the first call instead.
        /// </summary>
        static LpSolve()
        {
            try
            {
                // Any failure in this lookup is swallowed by the catch below.
                var dir = Path.GetDirectoryName(typeof(LpSolve).Assembly.Location);
                var dll = dir != null ? Path.Combine(dir, _dllName) : null;
                // The handle is not kept, and the module stays loaded for the life of the process.
                if (dll != null && File.Exists(dll))
                    LoadLibrary(dll);
            }
            catch (Exception)
            {
            }
        }
    }
}
