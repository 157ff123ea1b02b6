/*
 * Builds a forwarding wrapper for an interface at run time. It describes a class with CodeDOM,
 * compiles it in memory with the C# compiler, and creates an instance around a given object. The
 * generated class keeps that object in _instance and exposes a public Invoked event. For each
 * method that TypeMemberScanner.EnumerateUniqueMethods yields, the class raises Invoked with the
 * method name and then calls the same method on _instance. CreateProxy drives the whole chain:
 * EnsureReferences fills in the compiler references, then GetInterfaceCtor builds the compile unit
 * through the nested namespace, type and member builders.
 */
using System;
using System.Collections.Specialized;
using System.Text;
using System.CodeDom;
using System.IO;
using System.Linq;
using System.Reflection;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using CyvoRo.Utils.DesignPatterns;
using CyvoRo.Utils.FromDotNet35;

public static class ProxyFactory {

    /// <summary>
    /// Each call compiles a new assembly and nothing is cached, so two calls for the same T give
    /// two distinct generated types.
    /// </summary>
    public static T CreateProxy<T>(T instance, out IWrapperController controller) where T : class {

        // The check runs before any compilation, so a class or struct type argument fails at once.
        if (!(typeof(T).IsInterface)) {
            throw new ArgumentException("The Type Parameter T must be an Interface Type", "T");
        }

        CSharpCodeProvider cspr = new CSharpCodeProvider();
        CompilerParameters ccps = new CompilerParameters();
        // Keeps the result in memory, so CompiledAssembly can be read directly after compiling.
        ccps.GenerateInMemory = true;
        ccps.GenerateExecutable = false;

        // References must be in place before compiling, or names such as IWrapperController in the
        // generated source would not resolve.
        EnsureReferences(ccps.ReferencedAssemblies, typeof(T));

        CodeCompileUnit cUnit = GetInterfaceCtor(typeof(T));

        CompilerResults results = cspr.CompileAssemblyFromDom(ccps, cUnit);

        if (results.Errors.HasErrors) {
            StringBuilder sb = new StringBuilder();
            // Every compiler error is written on its own line into the exception message.
            foreach (CompilerError error in results.Errors) {
                sb.AppendLine(error.ToString());
            }
            throw new InvalidDataException(sb.ToString());
        }

        Type compiledType;
        Type[] compiledTypes = results.CompiledAssembly.GetTypes();
        // The unit declares exactly one class, so any other type count means the compiled output
        // is not what was built.
        if (compiledTypes == null || compiledTypes.Length != 1) {
            throw new InvalidDataException();
        }

        compiledType = compiledTypes[0];

        // Looks up the single-argument constructor that GetCtorMember emits.
        ConstructorInfo ctor = compiledType.GetConstructor(new Type[] { typeof(T) });
        if (ctor == null) {
            throw new InvalidDataException();
        }

        object result = ctor.Invoke(new object[] { instance });

        // The generated class lists both IWrapperController and T as base types, so both casts
        // succeed, and controller and the return value are the same object.
        controller = (IWrapperController)result;
        return (T)result;
    }

    private static void EnsureReferences(StringCollection referencedAssemblies, Type interfaceType) {

        string curLoc = typeof(IWrapperController).Assembly.Location;

        if (!referencedAssemblies.Contains(curLoc)) {
            referencedAssemblies.Add(curLoc);
        }

        // Adds the assembly that defines the Action types used by the Invoked event.
        curLoc = typeof(CyvoRo.Utils.FromDotNet35.Action).Assembly.Location;
        if (!referencedAssemblies.Contains(curLoc)) {
            referencedAssemblies.Add(curLoc);
        }

        // For an interface BaseType is null, so this loop normally runs once, and GetInterfaces
        // already returns all inherited interfaces; a generic interface's type arguments are
        // named too.
        do {
            curLoc = interfaceType.Assembly.Location;
            if (!referencedAssemblies.Contains(curLoc)) {
                referencedAssemblies.Add(curLoc);
            }

            foreach (Type item in interfaceType.GetInterfaces().Concat(interfaceType.GetGenericArguments())) {
                curLoc = item.Assembly.Location;
                if (!referencedAssemblies.Contains(curLoc)) {
                    referencedAssemblies.Add(curLoc);
                }
            }

            interfaceType = interfaceType.BaseType;
        }
        while (interfaceType != null);
    }

    /// <summary>
    /// Nests the description as compile unit, then namespace WrappedInterfaces, then one class.
    /// </summary>
    private static CodeCompileUnit GetInterfaceCtor(Type interfaceType) {
        CodeCompileUnit c = new CodeCompileUnit();
        c.Namespaces.Add(GetInterfaceCtorNamespace(interfaceType));

        return c;
    }

    private static CodeNamespace GetInterfaceCtorNamespace(Type interfaceType) {
        CodeNamespace c = new CodeNamespace("WrappedInterfaces");
        c.Types.Add(GetInterfaceCtorType(interfaceType));
        return c;
    }

    private static CodeTypeDeclaration GetInterfaceCtorType(Type interfaceType) {

        // The class name derives from the interface name, so an interface named IFoo yields
        // IFooWrapperController; a generic one drops its arity suffix (IFoo`1 gives the same).
        CodeTypeDeclaration decl = new CodeTypeDeclaration(interfaceType.Name.Split('`')[0] + "WrapperController");
        decl.BaseTypes.Add(typeof(IWrapperController));
        // The interface is a base type, so the public methods added below implement it implicitly.
        decl.BaseTypes.Add(interfaceType);
        decl.Attributes = MemberAttributes.Public;
        decl.IsClass = true;

        //first member should be the instance field
        decl.Members.Add(GetInstanceField(interfaceType));
        //second member should be ctor
        decl.Members.Add(GetCtorMember(interfaceType));

        // With no accessor bodies this becomes a field-like event, which the generated methods can
        // read as a delegate.
        decl.Members.Add(GetInvokedEvMember());

        //then, get all interface methods
        foreach (MethodInfo mInfo in TypeMemberScanner.EnumerateUniqueMethods(interfaceType)) {
            decl.Members.Add(GetMethodMember(mInfo));
        }

        return decl;
    }

    private static CodeTypeMember GetInvokedEvMember() {

        CodeMemberEvent memberEv = new CodeMemberEvent();
        memberEv.Name = "Invoked";
        memberEv.Attributes = MemberAttributes.Public;
        // The event type is Action<string, Action>, built from the open generic plus two type
        // arguments.
        memberEv.Type = new CodeTypeReference(typeof(CyvoRo.Utils.FromDotNet35.Action<,>));
        memberEv.Type.TypeArguments.Add(typeof(string));
        memberEv.Type.TypeArguments.Add(typeof(CyvoRo.Utils.FromDotNet35.Action));

        return memberEv;
    }

    private static CodeTypeMember GetInstanceField(Type interfaceType) {
        return new CodeMemberField(interfaceType, "_instance");
    }

    private static CodeTypeMember GetCtorMember(Type interfaceType) {
        CodeConstructor ctor = new CodeConstructor();
        ctor.Attributes = MemberAttributes.Public;

        ctor.Parameters.Add(new CodeParameterDeclarationExpression(interfaceType, "instance"));

        ctor.Statements.Add(new CodeAssignStatement(
            new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "_instance"),
            new CodeArgumentReferenceExpression("instance")
        ));


        return ctor;
    }

    /// <summary>
    /// Copies the name, return type and parameters, so the signature matches the interface method
    /// it implements.
    /// </summary>
    private static CodeTypeMember GetMethodMember(MethodInfo mInfo) {

        CodeMemberMethod meth = new CodeMemberMethod();
        meth.Name = mInfo.Name;
        meth.Attributes = MemberAttributes.Public;
        meth.ReturnType = new CodeTypeReference(mInfo.ReturnType);
        foreach (ParameterInfo pInfo in mInfo.GetParameters()) {
            meth.Parameters.Add(GetParam(pInfo));
        }

        // The event is raised before forwarding, so handlers learn of the call before the wrapped
        // instance runs it.
        AddEventInvoke(meth.Statements, meth);

        // A void method forwards the call as a plain statement; any other returns its result.
        if (mInfo.ReturnType == typeof(void)) {
            meth.Statements.Add(GetReturnInvoke(meth));
        }
        else {
            meth.Statements.Add(new CodeMethodReturnStatement(GetReturnInvoke(meth)));
        }

        return meth;
    }

    /// <summary>
    /// Emits "Action&lt;string, Action&gt; tmpPr = this.Invoked; if (tmpPr != null) tmpPr(name,
    /// null);". The null check and the call both use the copy in the local variable, so a handler
    /// removed in between cannot make the call hit null.
    /// </summary>
    private static void AddEventInvoke(CodeStatementCollection statements, CodeMemberMethod mInfo) {
        CodeVariableDeclarationStatement local = new CodeVariableDeclarationStatement(typeof(CyvoRo.Utils.FromDotNet35.Action<string, CyvoRo.Utils.FromDotNet35.Action>), "tmpPr", new CodeEventReferenceExpression(new CodeThisReferenceExpression(), "Invoked"));

        statements.Add(local);

        CodeBinaryOperatorExpression cond = new CodeBinaryOperatorExpression(new CodeVariableReferenceExpression("tmpPr"), CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression(null));

        // The first argument is the method's name as a literal, for example "Save" for Save(...).
        // The second argument is null in every generated method.
        CodeStatement[] self = new CodeStatement[] {
            new CodeExpressionStatement(new CodeDelegateInvokeExpression(new CodeVariableReferenceExpression("tmpPr"), new CodeExpression[] { 
                new CodePrimitiveExpression(mInfo.Name),
                new CodePrimitiveExpression(null)
            } ))
        };

        CodeConditionStatement cond2 = new CodeConditionStatement(cond, self);


        statements.Add(cond2);
     }

    /// <summary>
    /// Passes each parameter with its own direction, so TryGet(string key, out int v) forwards as
    /// this._instance.TryGet(key, out v).
    /// </summary>
    private static CodeExpression GetReturnInvoke(CodeMemberMethod mInfo) {

        CodeExpression[] args = new CodeExpression[mInfo.Parameters.Count];

        for (int i = 0; i < mInfo.Parameters.Count; i++) {
            args[i] = new CodeDirectionExpression(mInfo.Parameters[i].Direction, new CodeArgumentReferenceExpression(mInfo.Parameters[i].Name));
        }

        return new CodeMethodInvokeExpression(
                new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "_instance"),
                mInfo.Name,
                args
            );
    }

    /// <summary>
    /// Reflection reports ref and out types as by-ref types such as Int32&amp;. CodeDOM needs the
    /// element type plus a direction instead, so the branches below swap one for the other.
    /// </summary>
    private static CodeParameterDeclarationExpression GetParam(ParameterInfo pInfo) {
        CodeParameterDeclarationExpression res = new CodeParameterDeclarationExpression(pInfo.ParameterType, pInfo.Name);

        // IsOut is tested first because out parameters are also by-ref; a by-ref parameter without
        // IsOut becomes ref.
        if (pInfo.ParameterType.IsByRef && pInfo.IsOut) {
            res.Direction = FieldDirection.Out;
            res.Type = new CodeTypeReference(pInfo.ParameterType.GetElementType());
        }
        else if(pInfo.ParameterType.IsByRef) {
            res.Direction = FieldDirection.Ref;
            res.Type = new CodeTypeReference(pInfo.ParameterType.GetElementType());
        }
        else {
            // A plain value parameter keeps its reflected type unchanged.
            res.Direction = FieldDirection.In;
        }

        return res;
    }

}
