/*
 * Immutable record holding one game's before-and-after measurements, its verdict, GPU and CPU.
 */
namespace PCOptimizer.Presentation;

sealed record CardModel(string Game,double BeforeAvg,double AfterAvg,double BeforeLow,double AfterLow,int RunsBefore,int RunsAfter,MeasurementVerdict Verdict,string Gpu,string Cpu,DateTime Date,bool Tr);
