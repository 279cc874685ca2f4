/*
 * A display row with Turkish and English titles, a status, and an optional action.
 */
namespace PCOptimizer;
internal sealed record PerfRow(string Id,string TitleTr,string TitleEn,string Status,PlanAction? Action){
 internal string Title(bool tr)=>tr?TitleTr:TitleEn;
}
