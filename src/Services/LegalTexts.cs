/*
 * Holds the app's privacy policy and terms of use as two Portuguese string constants, with no
 * logic around them. Both are long verbatim literals whose line breaks and blank lines become part
 * of the value. Callers read them directly and display them as written.
 */
namespace EBD_Ixvito.Services;

public static class LegalTexts
{
    /// <summary>
    /// The privacy policy covers the data collected, how it is used, storage and security, sharing,
    /// student data held for churches, retention, rights under Brazil's LGPD, local storage,
    /// changes and a contact. In a verbatim @-string, a doubled quote "" yields one quote
    /// character, and every newline and indent inside the literal is kept. Section numbers are
    /// plain text, so adding a section means renumbering by hand.
    /// </summary>
    public const string PoliticaDePrivacidade = @"POLÍTICA DE PRIVACIDADE — EBD IXVITO
Última atualização: junho de 2026

1. INTRODUÇÃO

O EBD Ixvito (""Aplicativo"") é um sistema de gestão para Escolas Bíblicas Dominicais, desenvolvido pela Ixvito Software (""nós"", ""nosso""). Esta Política de Privacidade descreve como coletamos, utilizamos, armazenamos e protegemos as informações pessoais dos usuários (""você"") que utilizam nosso Aplicativo.

Ao utilizar o EBD Ixvito, você concorda com as práticas descritas nesta Política.

2. DADOS QUE COLETAMOS

2.1. Dados fornecidos por você:
• Nome completo e e-mail (cadastro de conta)
• Senha (armazenada de forma criptografada)
• Foto de perfil (opcional)
• Dados da igreja (nome, endereço, logotipo)
• Dados de alunos (nome, data de nascimento, telefone, classe)
• Dados de frequência e relatórios de aulas
• Dados financeiros da tesouraria (ofertas, valores por lição)

2.2. Dados coletados automaticamente:
• Versão do aplicativo e sistema operacional
• Informações de sessão (token JWT para autenticação)

3. COMO UTILIZAMOS SEUS DADOS

Utilizamos as informações coletadas para:
• Fornecer e manter o funcionamento do Aplicativo
• Autenticar seu acesso e manter sua sessão segura
• Gerar relatórios de frequência, analytics e dashboards
• Enviar e-mails transacionais (recuperação de senha, confirmações)
• Melhorar o desempenho e a experiência do Aplicativo

Não utilizamos seus dados para fins publicitários nem os compartilhamos com terceiros para marketing.

4. ARMAZENAMENTO E SEGURANÇA

• Seus dados são armazenados em servidores seguros com acesso restrito.
• Senhas são armazenadas com hash criptográfico (nunca em texto puro).
• A comunicação entre o Aplicativo e o servidor é protegida por HTTPS/TLS.
• Tokens de autenticação (JWT) têm validade limitada e são renovados periodicamente.
• Fazemos backups periódicos para prevenir perda de dados.

5. COMPARTILHAMENTO DE DADOS

Não vendemos, alugamos ou compartilhamos seus dados pessoais com terceiros, exceto:
• Quando necessário para cumprir obrigação legal ou ordem judicial
• Para proteger nossos direitos, privacidade, segurança ou propriedade
• Com provedores de infraestrutura (hospedagem, banco de dados) que atuam sob nossas instruções e sob compromisso de confidencialidade

6. DADOS DE ALUNOS E MEMBROS

Os dados de alunos e membros cadastrados no sistema são de responsabilidade da igreja que os cadastrou. O EBD Ixvito atua como processador desses dados conforme as instruções da igreja (controladora). Cada igreja é responsável por obter o consentimento adequado de seus membros.

7. RETENÇÃO DE DADOS

• Mantemos seus dados enquanto sua conta estiver ativa.
• Dados de registros excluídos são marcados com ""soft delete"" e podem ser recuperados dentro de um período razoável.
• Você pode solicitar a exclusão definitiva de sua conta e dados enviando um e-mail para contato@suporte.example.

8. SEUS DIREITOS (LGPD)

Em conformidade com a Lei Geral de Proteção de Dados (Lei nº 13.709/2018), você tem direito a:
• Confirmar a existência de tratamento de seus dados
• Acessar seus dados pessoais
• Corrigir dados incompletos, inexatos ou desatualizados
• Solicitar a anonimização, bloqueio ou eliminação de dados
• Solicitar a portabilidade de seus dados
• Revogar o consentimento a qualquer momento

Para exercer qualquer desses direitos, entre em contato pelo e-mail contato@suporte.example.

9. COOKIES E ARMAZENAMENTO LOCAL

O aplicativo desktop armazena localmente apenas:
• Preferências de tema (dark/light)
• Token de sessão (para manter o login)
• Preferências de login salvo (opcional, criptografado localmente)

Esses dados ficam exclusivamente no seu computador e não são enviados a terceiros.

10. ALTERAÇÕES NESTA POLÍTICA

Podemos atualizar esta Política periodicamente. Alterações significativas serão comunicadas por meio do Aplicativo ou por e-mail. O uso continuado do Aplicativo após as alterações constitui sua aceitação da Política atualizada.

11. CONTATO

Para dúvidas, sugestões ou solicitações relacionadas a esta Política de Privacidade:
E-mail: contato@suporte.example";

    /// <summary>
    /// The terms of use follow the same verbatim layout. The bullets under 10.2 are indented four
    /// spaces inside the literal, and those spaces show up in the displayed text. As a const, the
    /// value is copied into any assembly that references it at compile time, so edits only reach
    /// those assemblies once they are rebuilt.
    /// </summary>
    public const string TermosDeUso = @"TERMOS DE USO — EBD IXVITO
Última atualização: junho de 2026

1. ACEITAÇÃO DOS TERMOS

Ao acessar e utilizar o EBD Ixvito (""Aplicativo""), você declara ter lido, compreendido e concordado com estes Termos de Uso. Caso não concorde com algum dos termos, você deve cessar imediatamente o uso do Aplicativo.

2. DESCRIÇÃO DO SERVIÇO

O EBD Ixvito é um sistema de gestão para Escolas Bíblicas Dominicais que oferece:
• Gestão de alunos, classes e professores
• Controle de frequência (chamada por lição)
• Gestão de lições e relatórios por classe
• Dashboard com KPIs e analytics
• Tesouraria (controle financeiro por lição)
• Geração de relatórios em PDF
• Ranking de classes e alunos

3. CADASTRO E CONTA

3.1. Para utilizar o Aplicativo, é necessário criar uma conta vinculada a uma igreja.
3.2. Você é responsável por manter a confidencialidade de suas credenciais de acesso.
3.3. Cada conta é pessoal e intransferível. Não compartilhe sua senha com terceiros.
3.4. Você deve fornecer informações verdadeiras, completas e atualizadas.

4. PERFIS DE ACESSO

O Aplicativo possui diferentes perfis com permissões distintas:
• Administrador — Acesso total à gestão da igreja
• Professor — Acesso a chamadas e relatórios de suas classes
• Secretário — Acesso a relatórios e gestão administrativa

O administrador da igreja é responsável por conceder e gerenciar os acessos dos demais usuários.

5. USO ADEQUADO

Ao utilizar o EBD Ixvito, você concorda em:
• Utilizar o Aplicativo apenas para fins legítimos de gestão de EBD
• Não utilizar o Aplicativo para atividades ilegais, fraudulentas ou prejudiciais
• Não tentar acessar dados de outras igrejas ou contas
• Não realizar engenharia reversa, descompilar ou modificar o Aplicativo
• Não utilizar meios automatizados (bots, scrapers) para acessar o sistema
• Não inserir conteúdo ofensivo, difamatório ou ilegal

6. DADOS E CONTEÚDO

6.1. Os dados inseridos no Aplicativo (alunos, classes, relatórios, valores) são de propriedade e responsabilidade da igreja cadastrada.
6.2. O EBD Ixvito não se responsabiliza pela veracidade, precisão ou legalidade dos dados inseridos pelos usuários.
6.3. É responsabilidade da igreja garantir que possui autorização para armazenar os dados pessoais de seus membros.

7. DISPONIBILIDADE

7.1. Nos esforçamos para manter o Aplicativo disponível 24 horas por dia, 7 dias por semana.
7.2. Não garantimos que o serviço será ininterrupto ou livre de erros.
7.3. Podemos realizar manutenções programadas que podem causar indisponibilidade temporária.
7.4. Não somos responsáveis por falhas de conexão com a internet do usuário.

8. PROPRIEDADE INTELECTUAL

8.1. O EBD Ixvito, incluindo seu código, design, logotipo, textos e funcionalidades, é propriedade da Ixvito Software.
8.2. É concedida ao usuário uma licença limitada, não exclusiva e revogável para uso do Aplicativo conforme estes Termos.
8.3. Nenhum direito de propriedade intelectual é transferido ao usuário.

9. ATUALIZAÇÕES

9.1. O Aplicativo pode receber atualizações automáticas para correções, melhorias e novos recursos.
9.2. Recomendamos manter o Aplicativo sempre atualizado para garantir segurança e melhor desempenho.
9.3. Reservamo-nos o direito de descontinuar o suporte a versões antigas.

10. LIMITAÇÃO DE RESPONSABILIDADE

10.1. O EBD Ixvito é fornecido ""como está"", sem garantias expressas ou implícitas.
10.2. Não nos responsabilizamos por:
    • Perdas de dados causadas por mau uso ou falha do dispositivo do usuário
    • Danos indiretos, incidentais ou consequenciais decorrentes do uso do Aplicativo
    • Decisões tomadas com base nos relatórios gerados pelo sistema
10.3. Nossa responsabilidade total é limitada ao valor pago pelo usuário nos últimos 12 meses, quando aplicável.

11. RESCISÃO

11.1. Você pode encerrar sua conta a qualquer momento.
11.2. Reservamo-nos o direito de suspender ou encerrar contas que violem estes Termos, sem aviso prévio.
11.3. Após o encerramento, seus dados poderão ser mantidos por um período de segurança antes da exclusão definitiva.

12. ALTERAÇÕES NOS TERMOS

Podemos modificar estes Termos a qualquer momento. Alterações significativas serão comunicadas por meio do Aplicativo. O uso continuado após a publicação das alterações constitui aceitação dos novos Termos.

13. LEGISLAÇÃO APLICÁVEL

Estes Termos são regidos pela legislação brasileira. Eventuais disputas serão submetidas ao foro da comarca do desenvolvedor, com renúncia a qualquer outro, por mais privilegiado que seja.

14. CONTATO

Para dúvidas ou solicitações sobre estes Termos de Uso:
E-mail: contato@suporte.example";
}
