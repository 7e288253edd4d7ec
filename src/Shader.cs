/*
 * Builds a GL program from vertex, fragment and optional geometry sources, given directly or read
 * from one file split by @VERTEX, @FRAGMENT and @GEOMETRY marker lines. Compile creates and
 * compiles each non-empty stage and replaces the previous program only if every stage compiled. It
 * then links and records in isUsable whether the result may be bound. Location caches uniform
 * locations for the current program, and SetSampler, SetMatrix and the render queue use it, so
 * they act on whichever program is bound when they run.
 */
using System;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics.OpenGL4;

namespace QualaVia.Engine
{
    /// <summary>
    /// Wraps one GL program built from up to three stages; uniform locations are cached by name and
    /// the program is used only after every stage compiled and the link succeeded.
    /// </summary>
    internal class Shader
    {
        /// <summary>
        /// -1 marks a handle not yet created, and Compile checks programHandle against it before
        /// deleting an old program.
        /// </summary>
        private int vertexProgramHandle = -1;
        private int fragmentProgramHandle = -1;
        private int geometryProgramHandle = -1;
        private int programHandle = -1;

        private Dictionary<string, int> uniforms = new Dictionary<string, int>();

        private string vertexProgram;
        private string fragmentProgram;
        private string geometryProgram;

        /// <summary>
        /// Stays false until a build compiles and links, and UseProgram does nothing while it is
        /// false.
        /// </summary>
        private bool isUsable = false;

        string filename;

        public Shader(string vertexProgram, string fragmentProgram, string geometryProgram)
        {
            Compile(vertexProgram, fragmentProgram, geometryProgram);
        }

        public Shader(string filename)
        {
            LoadFromFile(filename);
        }

        public void ReloadFromFile()
        {
            LoadFromFile(this.filename);
        }

        public void LoadFromFile(string filename)
        {
            Dictionary<string, string> programs = new Dictionary<string, string>();
            programs["VS"] = "";
            programs["GS"] = "";
            programs["FS"] = "";
            // Kept so ReloadFromFile can rebuild from the same path later.
            this.filename = filename;
            string activeProgramName = null;
            string[] lines = System.IO.File.ReadAllLines(filename);


            foreach (string line in lines)
            {
                if (line.StartsWith("@VERTEX"))
                    activeProgramName = "VS";
                if (line.StartsWith("@FRAGMENT"))
                    activeProgramName = "FS";
                if (line.StartsWith("@GEOMETRY"))
                    activeProgramName = "GS";
                // Lines before the first marker and empty lines are dropped. Any line starting
                // with '@', markers included, is left out of the source. A marker that appears
                // again appends to the same stage.
                if (activeProgramName != null && line.Length > 0)
                {
                    if (line[0] != '@')
                        programs[activeProgramName] += line + Environment.NewLine;
                }
            }

            // An absent section stays empty, so Compile skips that stage, and a file with no
            // geometry section builds a two-stage program.
            Compile(programs["VS"], programs["FS"], programs["GS"]);
        }

        public void SetSampler(string location, Texture tex, TextureUnit textureUnit)
        {
            GL.ActiveTexture(textureUnit);
            tex.Bind();
            // The sampler takes the unit index, found as the offset from Texture0, so Texture3
            // gives 3. The program must be in use for the value to land in it.
            GL.Uniform1(Location(location), textureUnit - TextureUnit.Texture0);
        }

        private bool Compile(int handle, string source)
        {
            GL.ShaderSource(handle, source);
            GL.CompileShader(handle);
            // The status decides, as a driver may log warnings for a stage that compiled.
            GL.GetShader(handle, ShaderParameter.CompileStatus, out int compiled);
            if (compiled == 0)
            {
                Console.WriteLine(GL.GetShaderInfoLog(handle));
                return false;
            }
            return true;
        }


        /// <summary>
        /// Empty or null sources are skipped; linking goes ahead only if every compiled stage
        /// succeeded.
        /// </summary>
        public bool Compile(string vertexProgram, string fragmentProgram, string geometryProgram)
        {
            bool isSuccess = true;
            List<int> programHandles = new List<int>();

            if (vertexProgram != null && vertexProgram.Length > 0)
            {
                this.vertexProgram = vertexProgram;
                this.vertexProgramHandle = GL.CreateShader(ShaderType.VertexShader);
                programHandles.Add(this.vertexProgramHandle);
                isSuccess = Compile(this.vertexProgramHandle, this.vertexProgram);
            }

            if (fragmentProgram != null && fragmentProgram.Length > 0)
            {
                this.fragmentProgram = fragmentProgram;
                this.fragmentProgramHandle = GL.CreateShader(ShaderType.FragmentShader);
                programHandles.Add(this.fragmentProgramHandle);
                // The stage's Compile runs before the && check, so each stage compiles and logs
                // its errors even after an earlier one failed.
                isSuccess = Compile(this.fragmentProgramHandle, this.fragmentProgram) && isSuccess;
            }

            if (geometryProgram != null && geometryProgram.Length > 0)
            {
                this.geometryProgram = geometryProgram;
                this.geometryProgramHandle = GL.CreateShader(ShaderType.GeometryShader);
                programHandles.Add(this.geometryProgramHandle);
                isSuccess = Compile(this.geometryProgramHandle, this.geometryProgram) && isSuccess;
            }

            isUsable = isSuccess;

            // On failure any previous program is kept, but isUsable is false, so UseProgram leaves
            // it unbound.
            if (!isSuccess)
            {
                programHandles.ForEach(handle => GL.DeleteShader(handle));
                return false;
            }

            if (programHandle != -1)
            {
                GL.DeleteProgram(programHandle);
            }

            this.programHandle = GL.CreateProgram();
            // Locations belong to the program, so the cache starts again with each new one.
            uniforms.Clear();
            foreach (int programHandle in programHandles)
            {
                GL.AttachShader(this.programHandle, programHandle);
            }

            GL.LinkProgram(this.programHandle);
            // The stages go with the program when it is deleted.
            programHandles.ForEach(handle => GL.DeleteShader(handle));
            
            // As with compiling, the link status decides whether the shader is usable.
            GL.GetProgram(this.programHandle, GetProgramParameterName.LinkStatus, out int linked);
            if (linked == 0)
            {
                // A failed link leaves the new program created, with the old one already deleted,
                // and clears isUsable.
                this.isUsable = false;
                Console.WriteLine(GL.GetProgramInfoLog(this.programHandle));
                return false;
            }



            return isSuccess;
        }

        public void UseProgram()
        {
            if (isUsable)
                GL.UseProgram(programHandle);
        }

        /// <summary>
        /// Locations are cached per name, including -1 for unknown names, until the program is
        /// rebuilt.
        /// </summary>
        public int Location(string location)
        {
            if (!uniforms.ContainsKey(location))
            {
                uniforms[location] = GL.GetUniformLocation(this.programHandle, location);
            }
            return uniforms[location];
        }

        public int Handle()
        {
            // Returns -1 before any program was created.
            return programHandle;
        }

        public void Clean()
        {
        }

        public void SetMatrix(Matrix4 matrix, string target, bool transpose = false)
        {
            GL.UniformMatrix4(Location(target), transpose, ref matrix);
        }

        public void SetMatrix(Matrix4[] matrix, string target, bool transpose = false)
        {
            // Each element is set by its own indexed name, such as target[0] and target[1], and
            // each name gets its own cached location.
            int size = matrix.Length;
            for (int i = 0; i < size; i++)
            {
                GL.UniformMatrix4(Location(target+"["+i+"]"), transpose, ref matrix[i]);
            }
        }
    }
}
