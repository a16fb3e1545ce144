using System;

namespace CyvaNex
{
    public static class DXHelper_Matrix
    {
        #region Basic

        /// <summary>
        /// Return a hash value for a float matrix.
        /// </summary>
        public static Int32 GetHashValue(float[][] m)
        {
            // Rows and columns are both walked up to m.Length, so the matrix must be square; a 4x5
            // input reads only its first four columns.
            int dim = m.Length;
            int sum = 0;
            int acum = 0;

            for (int i = 0; i < dim; i++)
            {
                var aux = m[i];
                // Each row adds 7111 and each cell 17 to the weight, so a matching value in a
                // different cell changes the sum. Cells are first rounded to hundredths, so
                // entries closer than about 0.005 hash the same. The int sum can overflow and
                // wrap.
                acum += 7111;

                for (int j = 0; j < dim; j++)
                {
                    acum += 17;
                    sum += (int)System.Math.Round(100 * aux[j]) * acum;
                }
            }

            return sum;
        }

        /// <summary>
        /// The result has m1's row count in both dimensions, so the other operand may carry extra
        /// columns without widening the result.
        /// </summary>
        public static float[][] MatrixProduct(float[][] m1, float[][] m2, bool computeLastRow = true)
        {
            int dim = m1.Length;// El otro podria tener solo 4 columnas, y kieo atajar eso

            float[][] aux = new float[dim][];
            for (int i = 0; i < dim; i++)
            {
                aux[i] = new float[dim];// La matriz resultante, si que tiene el dim correcto
            }

            return MatrixProduct(m1, m2, aux, computeLastRow);
        }

        /// <summary>
        /// With computeLastRow false, only the upper 3x3 block is multiplied. The fourth row
        /// becomes (0,0,0,1) and the fourth column becomes 0, so translation terms in either input
        /// are dropped.
        /// </summary>
        public static float[][] MatrixProduct(float[][] m1, float[][] m2, float[][] res, bool computeLastRow = true)
        {
            // A null res falls back to a freshly allocated full product. computeLastRow is ignored
            // in that case.
            if (res == null)
            {
                return res = MatrixProduct(m1, m2, true);
            }

            int D = m1.Length;
            // This unrolled path is used only for 4x4. Each result row is row i of m1 times m2,
            // and the a0x locals are reloaded per m1 row.
            if (D == 4)
            {
                float[] r0 = res[0];
                float[] r1 = res[1];
                float[] r2 = res[2];
                float[] r3 = res[3];

                float[] m10 = m1[0];
                float[] m11 = m1[1];
                float[] m12 = m1[2];
                float[] m13 = m1[3];

                float[] m20 = m2[0];
                float[] m21 = m2[1];
                float[] m22 = m2[2];
                float[] m23 = m2[3];

                float a00 = m10[0];
                float a01 = m10[1];
                float a02 = m10[2];
                float a03 = m10[3];

                if (computeLastRow)
                {
                    r0[0] = m20[0] * a00 + m21[0] * a01 + m22[0] * a02 + m23[0] * a03;
                    r0[1] = m20[1] * a00 + m21[1] * a01 + m22[1] * a02 + m23[1] * a03;
                    r0[2] = m20[2] * a00 + m21[2] * a01 + m22[2] * a02 + m23[2] * a03;
                    r0[3] = m20[3] * a00 + m21[3] * a01 + m22[3] * a02 + m23[3] * a03;

                    a00 = m11[0];
                    a01 = m11[1];
                    a02 = m11[2];
                    a03 = m11[3];

                    r1[0] = m20[0] * a00 + m21[0] * a01 + m22[0] * a02 + m23[0] * a03;
                    r1[1] = m20[1] * a00 + m21[1] * a01 + m22[1] * a02 + m23[1] * a03;
                    r1[2] = m20[2] * a00 + m21[2] * a01 + m22[2] * a02 + m23[2] * a03;
                    r1[3] = m20[3] * a00 + m21[3] * a01 + m22[3] * a02 + m23[3] * a03;

                    a00 = m12[0];
                    a01 = m12[1];
                    a02 = m12[2];
                    a03 = m12[3];

                    r2[0] = m20[0] * a00 + m21[0] * a01 + m22[0] * a02 + m23[0] * a03;
                    r2[1] = m20[1] * a00 + m21[1] * a01 + m22[1] * a02 + m23[1] * a03;
                    r2[2] = m20[2] * a00 + m21[2] * a01 + m22[2] * a02 + m23[2] * a03;
                    r2[3] = m20[3] * a00 + m21[3] * a01 + m22[3] * a02 + m23[3] * a03;

                    a00 = m13[0];
                    a01 = m13[1];
                    a02 = m13[2];
                    a03 = m13[3];

                    r3[0] = m20[0] * a00 + m21[0] * a01 + m22[0] * a02 + m23[0] * a03;
                    r3[1] = m20[1] * a00 + m21[1] * a01 + m22[1] * a02 + m23[1] * a03;
                    r3[2] = m20[2] * a00 + m21[2] * a01 + m22[2] * a02 + m23[2] * a03;
                    r3[3] = m20[3] * a00 + m21[3] * a01 + m22[3] * a02 + m23[3] * a03;
                }
                else
                {
                    r0[0] = m20[0] * m10[0] + m21[0] * m10[1] + m22[0] * m10[2];
                    r0[1] = m20[1] * m10[0] + m21[1] * m10[1] + m22[1] * m10[2];
                    r0[2] = m20[2] * m10[0] + m21[2] * m10[1] + m22[2] * m10[2];
                    r0[3] = 0.0f;

                    r1[0] = m20[0] * m11[0] + m21[0] * m11[1] + m22[0] * m11[2];
                    r1[1] = m20[1] * m11[0] + m21[1] * m11[1] + m22[1] * m11[2];
                    r1[2] = m20[2] * m11[0] + m21[2] * m11[1] + m22[2] * m11[2];
                    r1[3] = 0.0f;

                    r2[0] = m20[0] * m12[0] + m21[0] * m12[1] + m22[0] * m12[2];
                    r2[1] = m20[1] * m12[0] + m21[1] * m12[1] + m22[1] * m12[2];
                    r2[2] = m20[2] * m12[0] + m21[2] * m12[1] + m22[2] * m12[2];
                    r2[3] = 0.0f;

                    r3[0] = 0.0f;
                    r3[1] = 0.0f;
                    r3[2] = 0.0f;
                    r3[3] = 1.0f;
                }
                return res;
            }
            else
            {
                // This path accumulates into res with +=, so res must start as all zeros. A reused
                // buffer would add onto its old contents. The overload above always allocates a
                // fresh one.
                for (int i = 0; i < D; i++)
                {
                    var aux1 = m1[i];
                    var aux2 = res[i];
                    for (int j = 0; j < D; j++)
                    {
                        var aux3 = m2[j];
                        var aux4 = aux1[j];
                        for (int k = 0; k < D; k++)
                        {
                            aux2[k] += aux4 * aux3[k];// Es como si hubiera un element wise, pero no :()
                        }
                    }
                }

                return res;
            }
        }

        /// <summary>
        /// Builds a new jagged dim x dim matrix with 1 on the diagonal and 0 elsewhere.
        /// </summary>
        public static float[][] IdentityMatrix(int dim)
        {
            float[][] aux = new float[dim][];

            for (int i = 0; i < dim; i++)
            {
                float[] aux2 = new float[dim];
                aux[i] = aux2;

                for (int j = 0; j < dim; j++)
                {
                    if (i == j)
                    {
                        aux2[j] = 1.0f;
                    }
                    else
                    {
                        aux2[j] = 0.0f;
                    }
                }
            }

            return aux;
        }

        /// <summary>
        /// Copies only the top-left dim x dim block, so m1 must have at least dim rows of at least
        /// dim entries.
        /// </summary>
        public static float[][] Clone(float[][] m1, int dim)
        {
            float[][] aux = new float[dim][];

            for (int i = 0; i < dim; i++)
            {
                float[] aux2 = new float[dim];
                aux[i] = aux2;

                var aux3 = m1[i];

                for (int j = 0; j < dim; j++)
                {
                    aux2[j] = aux3[j];
                }
            }

            return aux;
        }

        /// <summary>
        /// Multiplies only the leading (dim-1)x(dim-1) block, then writes a fixed fifth row and
        /// column. The indices 4 are hard-coded, so dim must be exactly 5; any other size throws or
        /// leaves part unset.
        /// </summary>
        public static float[,] MatrixProduct(float[,] m1, float[,] m2)
        {
            int dim = m1.GetLength(0);// El otro podria tener solo 4 columnas, y kieo atajar eso

            float[,] aux = new float[dim, dim];
            for (int i = 0; i < dim - 1; i++)
            {
                for (int j = 0; j < dim - 1; j++)
                {
                    float sum = 0.0f;
                    for (int k = 0; k < dim - 1; k++)
                    {
                        sum += m1[i, k] * m2[k, j];
                    }
                    aux[i, j] = sum;
                }
            }

            aux[4, 0] = 0.0f;
            aux[4, 1] = 0.0f;
            aux[4, 2] = 0.0f;
            aux[4, 3] = 0.0f;
            aux[4, 4] = 1.0f;

            aux[0, 4] = 0.0f;
            aux[1, 4] = 0.0f;
            aux[2, 4] = 0.0f;
            aux[3, 4] = 0.0f;

            return aux;
        }

        public static float[,] IdentityMatrixMulti(int dim)
        {
            float[,] aux = new float[dim, dim];

            for (int i = 0; i < dim; i++)
            {
                for (int j = 0; j < dim; j++)
                {
                    if (i == j)
                    {
                        aux[i, j] = 1.0f;
                    }
                    else
                    {
                        aux[i, j] = 0.0f;
                    }
                }
            }

            return aux;
        }

        /// <summary>
        /// Rota la matrix de sombreado <paramref name="_ColorMatrix"/> un angulo <paramref name="xrs"/>,  <paramref name="xrc"/> usado como una transformacion en 3 coordenadas
        /// </summary>
        /// <param name="_ColorMatrix"> Matrix de sombreado</param>
        /// <param name="xrs">sen(angulo)</param>
        /// <param name="xrc">cos(angulo)</param>
        /// <returns>La matriz <paramref name="_ColorMatrix"/> rotada el angulo correspondiente, <paramref name="xrs"/> y <paramref name="xrc"/> son los parametros de rRotacion transformacion</returns>
        internal static float[][] XRotate(float[][] _ColorMatrix, float xrs, float xrc)
        {
            // Rotation about the first axis in the row-vector convention used by TransformPoint.
            // xrs and xrc are taken as given and are not checked against sin²+cos²=1.
            float[][] xform = DXHelper_Matrix.IdentityMatrix(4);
            xform[1][1] = xrc;// Cosinus de lalpha
            xform[1][2] = xrs;// Seno de alpha
            xform[2][1] = -xrs;// -Seno de alpha
            xform[2][2] = xrc;// Cosinus de lalpha            

            // The input is on the left, so the rotation is applied after the existing transform. A
            // new matrix is returned and the argument is left unchanged.
            return DXHelper_Matrix.MatrixProduct(_ColorMatrix, xform);
        }

        /// <summary>
        /// Rota la matrix de sombreado <paramref name="_ColorMatrix"/> un angulo <paramref name="yrs"/>,  <paramref name="yrc"/> usado como una transformacion en 3 coordenadas
        /// </summary>
        ///<param name="_ColorMatrix"> Matrix de sombreado</param>
        /// <param name="yrs">sen(angulo)</param>
        /// <param name="yrc">cos(angulo)</param>
        /// <returns>La matriz <paramref name="_ColorMatrix"/> rotada el angulo correspondiente, <paramref name="yrs"/> y <paramref name="yrc"/> son los parametros de rotacion transformacion</returns>
        internal static float[][] YRotate(float[][] _ColorMatrix, float yrs, float yrc)
        {
            // The sine signs are mirrored compared with XRotate and ZRotate, matching the
            // row-vector layout for the middle axis.
            float[][] xform = DXHelper_Matrix.IdentityMatrix(4);
            xform[0][0] = yrc;// Cosinus de lalpha
            xform[0][2] = -yrs;// Seno de alpha            
            xform[2][0] = yrs;// -Seno de alpha
            xform[2][2] = yrc;// Cosinus de lalpha

            return DXHelper_Matrix.MatrixProduct(_ColorMatrix, xform);
        }

        /// <summary>
        /// Rota la matrix de sombreado <paramref name="_ColorMatrix"/> un angulo <paramref name="zrs"/>,  <paramref name="zrc"/> usado como una transformacion en 3 coordenadas
        /// </summary>
        ///<param name="_ColorMatrix"> Matrix de sombreado</param>
        /// <param name="zrs">sen(angulo)</param>
        /// <param name="zrc">cos(angulo)</param>
        /// <returns>La matriz <paramref name="_ColorMatrix"/> rotada el angulo correspondiente, <paramref name="zrs"/> y <paramref name="zrc"/> son los parametros de rotacion transformacion</returns>
        internal static float[][] ZRotate(float[][] _ColorMatrix, float zrs, float zrc)
        {
            float[][] xform = DXHelper_Matrix.IdentityMatrix(4);
            xform[0][0] = zrc;// Cosinus de lalpha
            xform[0][1] = zrs;// Seno de alpha            
            xform[1][0] = -zrs;// -Seno de alpha
            xform[1][1] = zrc;// Cosinus de lalpha

            return DXHelper_Matrix.MatrixProduct(_ColorMatrix, xform);
        }

        /// <summary>
        /// Transforma el vector de 3 coordenadas <paramref name="p"/> aplicando la matriz de sombreado <paramref name="_ColorMatrix"/>, agregando 1 como cuarta coordenada del vector
        /// </summary>
        ///<param name="_ColorMatrix"> Matrix de sombreado</param>
        /// <param name="p">Vector de 3 coordenadas: el origen de la transformacion</param>
        /// <returns>El nuevo vector generado al aplicar la matriz de sombreado <paramref name="_ColorMatrix"/></returns>
        internal static float[] TransformPoint(float[][] _ColorMatrix, float[] p)
        {
            // The output has p's length, or four entries when p is shorter, so res[3] can always
            // be written. Only three entries of p are read.
            int size = p.Length;
            float[] res = new float[Math.Max(size, 4)];
            // Row-vector times matrix with an implicit w=1, so row 3 is added as translation. The
            // fourth column is ignored, so there is no perspective divide.
            res[0] = p[0] * _ColorMatrix[0][0] + p[1] * _ColorMatrix[1][0] + p[2] * _ColorMatrix[2][0] + _ColorMatrix[3][0];
            res[1] = p[0] * _ColorMatrix[0][1] + p[1] * _ColorMatrix[1][1] + p[2] * _ColorMatrix[2][1] + _ColorMatrix[3][1];
            res[2] = p[0] * _ColorMatrix[0][2] + p[1] * _ColorMatrix[1][2] + p[2] * _ColorMatrix[2][2] + _ColorMatrix[3][2];
            res[3] = 1.0f;
            return res;
        }

        /// <summary>
        /// Transforma el resultado de sombrear segun <paramref name="dx"/> y <paramref name="dy"/>
        /// </summary>
        ///<param name="_ColorMatrix"> Matrix de sombreado</param>
        /// <param name="dx"> Cambio en la x </param>
        /// <param name="dy"> Cambio en la y </param>
        /// <returns> Matrix de sombreado transformada segun <paramref name="dx"/> e <paramref name="dy"/></returns>
        internal static float[][] ZShear(float[][] _ColorMatrix, float dx, float dy)
        {
            // Writing to column 2 of rows 0 and 1 makes the third output channel gain dx times the
            // first input plus dy times the second.
            float[][] xform = DXHelper_Matrix.IdentityMatrix(4);
            xform[0][2] = dx;
            xform[1][2] = dy;

            // The order is reversed compared with the rotations, so the shear is applied before
            // the existing matrix.
            return DXHelper_Matrix.MatrixProduct(xform, _ColorMatrix);
        }

        internal static bool IsIdentity(float[][] matrizColor)//identity matríz
        {
            {
                int dim = matrizColor.GetLength(0);

                for (int i = 0; i < dim; i++)
                {
                    for (int j = 0; j < dim; j++)
                    {
                        // Comparison is exact, so values that differ from 0 or 1 only by rounding
                        // make the matrix count as non-identity.
                        float v = matrizColor[j][i];

                        if (j != i && v != 0f)
                        {
                            return false;
                        }
                        if (j == i && v != 1f)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        internal static bool AreEquals(float[][] m, float[][] n)
        {
            // Jagged arrays are compared element by element through the structural comparer.
            // Comparing the lengths first lets differing sizes return false early.
            int dim = m.GetLength(0);

            if (dim != n.GetLength(0))
            {
                return false;
            }

            return System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(m, n);
        }

        /// <summary>
        /// Copies only the first dim x dim cells, with dim taken from source. destiny must already
        /// be allocated at least that large.
        /// </summary>
        public static void Copy(float[][] source, float[][] destiny)
        {
            int dim = source.GetLength(0);
            for (int i = 0; i < dim; i++)
            {
                for (int j = 0; j < dim; j++)
                {
                    destiny[i][j] = source[i][j];
                }
            }
        }

        public static void MakeIdentity(float[][] m)
        {
            int dim = m.GetLength(0);

            for (int i = 0; i < dim; i++)
            {
                for (int j = 0; j < dim; j++)
                {
                    if (j == i)
                    {
                        m[i][j] = 1.0f;
                    }
                    else
                    {
                        m[i][j] = 0.0f;
                    }
                }
            }
        }

        #endregion
    }
}
