/*
 * Passes parameter-expression preflight and execution straight to ModelParameterGraphWriter,
 * always with false as its final argument.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
namespace NanoCADBridge;
internal static class ModelExpressionWriter
{
    internal static void Preflight(ModelParameterArguments args,DocumentState state,Teigha.DatabaseServices.Transaction tx,Action? cancel=null)=>ModelParameterGraphWriter.Preflight(args,state,tx,cancel,false);
    internal static Result Execute(ModelParameterArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log)=>ModelParameterGraphWriter.Execute(args,state,job,context,log,false);
}
