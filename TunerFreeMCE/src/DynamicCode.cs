using System;

/// <summary>
/// This class will dynamically compile source code and execute it.
/// </summary>
namespace TunerFreeMCE
{
    /// <summary>
    /// Compiles a C# snippet into an assembly once and invokes it by reflection. Every
    /// outcome, including errors, comes back as an object, so an error string cannot be told apart
    /// from a string result.
    /// </summary>
    public static class DynamicCode
    {
        /// <summary>
        /// The assembly of each snippet already compiled, by its wrapped source.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Reflection.Assembly> compiledSnippets = new System.Collections.Generic.Dictionary<string, System.Reflection.Assembly>();

        /// <summary>
        /// Must be passed all the parameters you expect your dynamicCode to need.  There is no limit on the
        /// number of parmaters you can pass
        /// </summary>
        /// <param name="dynamicCode">The actual source code that you wish to execute.  Need to put
        /// in a full code block, i.e. "{int A = 0; while (true) { A++; return A;}    }</param>
        /// <param name="Parameters">A variable length array of all the variables you wish the code
        /// to be evaluated against.</param>
        /// <returns>object - usually it is what you would cast your dynamicCode block to.
        /// If it is an error message string, then you generally can't do the cast.  Note, if it is
        /// an array of objects, you need to do two casts, i.e. (object[])DynamicCode.executeDynamicCode(dynamicCode);</returns>
        public static object executeDynamicCode(string dynamicCode, params object[] Parameters) 
        {
            string ErrMessage = "";
            System.CodeDom.Compiler.ICodeCompiler Compiler = new Microsoft.CSharp.CSharpCodeProvider().CreateCompiler();
            System.CodeDom.Compiler.CompilerParameters Params = new System.CodeDom.Compiler.CompilerParameters();
            // The snippet can use only types from these assemblies and mscorlib.
            Params.ReferencedAssemblies.Add("System.dll");
            Params.ReferencedAssemblies.Add("System.Windows.Forms.dll");
            Params.ReferencedAssemblies.Add("Microsoft.MediaCenter.dll");
            Params.ReferencedAssemblies.Add("Microsoft.MediaCenter.UI.dll");

            string myCode = "using System;\r\n\r\n" +
                "using System.IO;\r\n" +
                "using System.Windows.Forms;\r\n" +
                "using Microsoft.MediaCenter;\r\n" + 
                "using Microsoft.MediaCenter.AddIn;\r\n" +
                "using Microsoft.MediaCenter.UI;\r\n" +
                " \r\n\r\n" +
                "namespace MyNamespace {\r\n\r\n" +
                "public class MyClass {\r\n\r\n" +
                "public object DynamicCode(params object[] Parameters) {\r\n\r\n" +
                dynamicCode + "}   }    }";
            // The assembly is written to a file, not held in memory. It stays loaded for the life
            // of the AppDomain, so each snippet is compiled once and its assembly used again.
            Params.GenerateInMemory = false;
            System.Reflection.Assembly Asm;
            if (!compiledSnippets.TryGetValue(myCode, out Asm))
            {
                System.CodeDom.Compiler.CompilerResults Results = Compiler.CompileAssemblyFromSource(Params, myCode);
                if (Results.Errors.HasErrors) 
                {
                    //return the errors
                    ErrMessage = "";
                    ErrMessage = Results.Errors.Count.ToString() + " Errors:";
		            for (int x=0; x<Results.Errors.Count; x++)
		            {
	    	            ErrMessage = ErrMessage +  "\r\nLine: " + Results.Errors[x].Line.ToString() + " - " + Results.Errors[x].ErrorText;
		            }
                    // The whole wrapped source is appended so error line numbers can be matched to it.
                    ErrMessage = ErrMessage + "\r\n\r\n" + myCode;
                    return ErrMessage;
                }
                Asm = Results.CompiledAssembly;
                compiledSnippets[myCode] = Asm;
            }
            object instance = Asm.CreateInstance("MyNamespace.MyClass");
            if (instance == null)
            {
                ErrMessage = "Couldn't load class.";
                return ErrMessage;
            }
            try
            {
                return instance.GetType().InvokeMember("DynamicCode", System.Reflection.BindingFlags.InvokeMethod, null, instance, Parameters);
            } 
            catch (Exception ex)
            {
                // InvokeMember wraps exceptions thrown by the snippet in
                // TargetInvocationException, so the inner message is the one returned.
                ErrMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                return ErrMessage;
            }
        }
    }
}
