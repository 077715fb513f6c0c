using System;

namespace CaeMesh.Sweep
{
    /// <summary>
    /// Эксепшен внутренней функции построения прямой сетки. Возникает
    /// при конфликте количества сегментов. Свойства <see cref="SurfaceIds"/>
    /// и <see cref="EdgeIds"/> содержат номера поверхностей и рёбер
    /// проблемной подобласти.
    /// </summary>
    public class SweepCountConflictException : Exception
    {
        /// <summary>
        /// Расширение файла конфликтов.
        /// </summary>
        public const string FileExtension = ".conflicts";

        /// <summary>
        /// Readonly fixes only the array reference; the elements stay writable through the
        /// properties.
        /// </summary>
        private readonly int[] _surfaceIds;
        /// <summary>
        /// Номера поверхностей проблемной подобласти.
        /// </summary>
        public int[] SurfaceIds { get { return _surfaceIds; } }

        private readonly int[] _edgeIds;
        /// <summary>
        /// Номера рёбер проблемной подобласти.
        /// </summary>
        public int[] EdgeIds { get { return _edgeIds; } }

        /// <summary>
        /// Создание объекта с номерами проблемной подобласти.
        /// </summary>
        public SweepCountConflictException(string message, int[] surfaceIds, int[] edgeIds) :
            base(message)
        {
            // The arrays are stored as passed, with no copy and no null check, so handlers get the
            // caller's own arrays and may receive null.
            _surfaceIds = surfaceIds;
            _edgeIds = edgeIds;
        }
    }
}
