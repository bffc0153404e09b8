using System;
using System.Collections.Generic;
using System.Linq;

namespace ConcentradorManager
{
    public class ListaAgendamento
    {
        public List<Agendamento> lista;

        public ListaAgendamento()
        {
            this.lista = new List<Agendamento>();
        }

        public void Agenda(Func<object,int> funcao, object parametro, int segundos)
        {
            Agendamento a = new Agendamento();
            a.funcaoAgendada = funcao;
            a.parametro = parametro;
            // Zero or negative seconds make the task due on the next poll. DateTime.Now is local
            // time, so a clock change moves every due time.
            a.momentoExecucao = DateTime.Now.AddSeconds(segundos);
            this.lista.Add(a);
        }

        public void Executa()
        {
            int i = 0;
            // Count is read again on every pass, so tasks that a callback schedules during this
            // loop are checked in the same poll. The index only advances when nothing was removed,
            // because removal shifts the next task into slot i.
            while (i < this.lista.Count)
            {
                Agendamento a = this.lista[i];
                if (a.Executa())
                {
                    // Se chegou a hora de executar, removemos da lista.
                    this.lista.Remove(a);
                }
                else
                {
                    // Como o item não foi removido, incrementamos nosso índice
                    i += 1;
                }
            }
        }

        public class Agendamento
        {
            public Func<object,int> funcaoAgendada;
            public object parametro;
            public DateTime momentoExecucao;

            /// <summary>
            /// A task runs only once the time has strictly passed. The callback's int result is
            /// ignored. If the callback throws, the exception propagates and the task stays listed.
            /// </summary>
            public bool Executa()
            {
                DateTime agora = DateTime.Now;

                // Se o momento da execução deste agendamento já passou, 
                if (this.momentoExecucao < agora)
                {
                    // chamamos a função passada como parâmetro
                    funcaoAgendada.Invoke(parametro);

                    // e retornamos true para indicar que já podemos remover o item da lista.
                    return true;
                }

                return false;
            }

            public Agendamento () { }
        }
    }
}
